/*
 * Record pairing an exposure option's index with its display label.
 */
using System.Net.Sockets;

namespace OblaVo.Desktop.Services;

public sealed record OpcaoDeExposicao(int Indice, string Etiqueta);
