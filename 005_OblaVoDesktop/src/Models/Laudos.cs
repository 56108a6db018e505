using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaVo.Desktop.Models;

/// <summary>
/// Estilo de impressão do laudo: cores da faixa do cabeçalho e do texto,
/// tamanho da fonte, linhas por folha, imagens por folha e altura da faixa.
/// </summary>
public sealed record LaudoEstilo(
    string Id,
    string Nome,
    string Descricao,
    string CorFaixa,
    string CorTituloFaixa,
    string CorTexto,
    string CorAcento,
    /// <summary>Tamanho da fonte do corpo, em pt.</summary>
    double TamanhoFonte,
    /// <summary>Linhas de texto que cabem numa folha.</summary>
    int LinhasPorPagina,
    /// <summary>Quantas imagens cabem por folha: 2, 4, 6 ou 8.</summary>
    int ImagensPorPagina,
    /// <summary>Altura da faixa do cabeçalho, em pontos.</summary>
    double AlturaFaixa)
{
    /// <summary>Faixa clara exige texto escuro para ter contraste (estilos "clean" e "minimalista").</summary>
    public bool FaixaClara => CorFaixa.StartsWith("#e", StringComparison.OrdinalIgnoreCase)
                           || CorFaixa.StartsWith("#f", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Catalogue of print styles, looked up by Id without regard to case or surrounding spaces.
/// </summary>
public static class LaudoEstilos
{
    /// <summary>Id do estilo padrão.</summary>
    public const string PadraoId = "clinico";

    /// <summary>
    /// Catálogo de estilos. O "clínico tradicional" é o primeiro e o padrão.
    /// </summary>
    public static IReadOnlyList<LaudoEstilo> Todos { get; } =
    [
        new LaudoEstilo("clinico", "Clínico tradicional",
            "Cabeçalho azul-marinho, texto corrido e duas imagens por folha.",
            "#03265d", "#ffffff", "#101828", "#005ee8", 11, 45, 2, 58),
        new LaudoEstilo("hospitalar", "Hospitalar",
            "Azul institucional com faixa mais alta e quatro imagens por folha.",
            "#0b3c5d", "#ffffff", "#101828", "#1b5fa8", 10.5, 50, 4, 66),
        new LaudoEstilo("minimalista", "Minimalista",
            "Sem faixa colorida: só um filete e o título em azul escuro.",
            "#ffffff", "#071b4d", "#1f2937", "#0b3c5d", 10.5, 48, 2, 46),
        new LaudoEstilo("moderno", "Moderno",
            "Azul vivo no cabeçalho, textos com respiro e quatro imagens por folha.",
            "#005ee8", "#ffffff", "#101828", "#005ee8", 11, 45, 4, 62),
        new LaudoEstilo("premium", "Premium",
            "Cabeçalho escuro com filete dourado e imagens grandes, duas por folha.",
            "#0b1b2b", "#ffffff", "#101828", "#b8860b", 11, 42, 2, 62),
        new LaudoEstilo("executivo", "Executivo",
            "Grafite discreto, alinhado à esquerda e com quatro imagens por folha.",
            "#2b3440", "#ffffff", "#111827", "#4b5563", 10.5, 50, 4, 56),
        new LaudoEstilo("clean", "Clean",
            "Faixa clara, tipografia aberta e quatro imagens por folha.",
            "#e8f1fd", "#0b3c5d", "#1f2937", "#005ee8", 11, 48, 4, 56),
        new LaudoEstilo("azulmedico", "Azul médico",
            "O azul clássico de consultório, densidade média e quatro imagens por folha.",
            "#1b5fa8", "#ffffff", "#101828", "#1b5fa8", 11, 45, 4, 60),
        new LaudoEstilo("pretobranco", "Preto e branco",
            "Sem cor: ideal para impressão simples e arquivo em papel.",
            "#111111", "#ffffff", "#000000", "#333333", 11, 48, 4, 56),
        new LaudoEstilo("compacto", "Compacto",
            "Fonte menor e mais linhas por folha: laudo longo em menos páginas.",
            "#005ee8", "#ffffff", "#101828", "#005ee8", 9.5, 58, 6, 52),
        new LaudoEstilo("fotografico", "Fotográfico",
            "Texto enxuto com imagens grandes, duas por folha.",
            "#071b4d", "#ffffff", "#101828", "#0070f3", 10.5, 45, 2, 54),
        new LaudoEstilo("focoimagens", "Foco nas imagens",
            "As imagens dominam o documento: oito por folha, com legenda numerada.",
            "#005ee8", "#ffffff", "#101828", "#005ee8", 10, 55, 8, 50),
        new LaudoEstilo("umapagina", "Uma página",
            "Resumo de uma folha: texto curto e quatro imagens na mesma página.",
            "#1b5fa8", "#ffffff", "#101828", "#1b5fa8", 10.5, 52, 4, 54),
        new LaudoEstilo("detalhado", "Relatório detalhado",
            "Fonte maior, mais respiro entre as seções e duas imagens por folha.",
            "#03265d", "#ffffff", "#101828", "#005ee8", 11.5, 40, 2, 62),
    ];

    /// <summary>Quantidades de imagens por folha que o gerador aceita.</summary>
    public static IReadOnlyList<int> ImagensPorFolhaDisponiveis { get; } = [0, 1, 2, 4, 6, 8];

    public static LaudoEstilo Obter(string? id)
        => Todos.FirstOrDefault(estilo => string.Equals(estilo.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? Todos[0];

    /// <summary>
    /// A null id never matches, because every catalogue Id is a non-null literal.
    /// </summary>
    public static bool Existe(string? id)
        => Todos.Any(estilo => string.Equals(estilo.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One choice in the images-per-page picker. Valor holds the count and Texto holds the label shown
/// for it.
/// </summary>
public sealed record OpcaoImagensPorFolha(int Valor, string Texto);
