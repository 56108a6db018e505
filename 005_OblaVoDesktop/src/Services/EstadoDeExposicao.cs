/*
 * Declares an immutable record holding an integer, a text label and a read-only list of options.
 */
using System.Collections.Generic;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Record equality compares Opcoes with the list's own Equals, so ordinary lists compare by
/// reference.
/// </summary>
public sealed record EstadoDeExposicao(int Indice, string Etiqueta, IReadOnlyList<OpcaoDeExposicao> Opcoes);
