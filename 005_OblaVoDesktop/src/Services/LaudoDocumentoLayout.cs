namespace OblaVo.Desktop.Services;

/// <summary>
/// Medidas do laudo (página A4 em pontos, 595x842) e o cálculo da grade de imagens.
/// </summary>
internal static class LaudoDocumentoLayout
{
	/// <summary>
	/// A4 size in PostScript points, where 1 pt is 1/72 inch.
	/// </summary>
	public const double LarguraPagina = 595; // A4 em pontos
	public const double AlturaPagina = 842;
	public const double MargemTexto = 50;
	public const double LarguraTexto = LarguraPagina - 2 * MargemTexto;
	public const double AlturaLinha = 15;
	public const double RecuoLista = 12;
	public const double TamanhoTitulo = 13;
	public const double TamanhoRodape = 8;
	public const double TamanhoLegenda = 8.5;

	public const double BaseDoRodape = 34;
	public const double FileteDoRodape = 48;

	public const double MargemGrade = 40;
	public const double EspacoGrade = 12;
	public const double AlturaLegendaGrade = 16;
	/// <summary>
	/// The photo grid must end 30 pt above the footer rule, so it never overlaps the footer.
	/// </summary>
	public const double LimiteInferiorGrade = FileteDoRodape + 30;

	/// <summary>
	/// Espaço vertical entre a faixa do cabeçalho e a primeira linha do texto.
	/// </summary>
	public const double EspacoAbaixoDaFaixa = 30;

	/// <summary>
	/// Proporção altura/largura usada quando nenhuma imagem do lote tem dimensões válidas.
	/// </summary>
	public const double AspectoPadrao = .72;

	/// <summary>
	/// Posição vertical da primeira linha do texto, logo abaixo da faixa do cabeçalho do estilo.
	/// </summary>
	public static double YPrimeiraLinha(Models.LaudoEstilo estilo)
		=> AlturaPagina - estilo.AlturaFaixa - EspacoAbaixoDaFaixa;

	/// <summary>Maior altura/largura (em proporção) do lote: entra como <c>aspecto</c> no cálculo da grade.</summary>
	public static double AspectoDoLote(IEnumerable<(int largura, int altura)> imagens)
	{
		var maior = 0.0;
		foreach (var (largura, altura) in imagens)
		{
			// Images with a zero or negative side are ignored so they cannot produce a zero or
			// infinite ratio.
			if (largura <= 0 || altura <= 0)
			{
				continue;
			}

			maior = Math.Max(maior, altura / (double)largura);
		}

		if (maior <= 0)
		{
			maior = AspectoPadrao;
		}

		// Tall images are capped at 1.4 height per width so a single portrait photo cannot shrink
		// the whole grid.
		return Math.Min(maior, 1.4);
	}

	/// <summary>Colunas x linhas e tamanho de célula que aproveitam o espaço útil com a maior imagem possível.</summary>
	public static (int colunas, int linhas, double celulaLargura, double celulaAltura) GradePara(int quantidade, double largura, double altura, double espaco, double alturaLegenda, double aspecto)
	{
		// At most 3 columns are tried. One or two photos can go side by side in a single row.
		var colunasMaximas = quantidade <= 2 ? quantidade : Math.Min(3, quantidade);
		var melhor = (colunas: 1, linhas: quantidade, celulaLargura: 0.0, celulaAltura: 0.0, imagemLargura: 0.0);

		for (var colunas = 1; colunas <= colunasMaximas; colunas++)
		{
			var linhas = (int)Math.Ceiling(quantidade / (double)colunas);

			// Layouts with more than 4 rows are rejected. If every column count is rejected, the
			// fallback below is used.
			if (linhas > 4)
			{
				continue;
			}

			var celulaLargura = (largura - (espaco * (colunas - 1))) / colunas;
			var celulaAltura = (altura - (espaco * (linhas - 1))) / linhas;
			// The cell is never taller than the image height plus the caption plus 10 pt of slack.
			celulaAltura = Math.Min(celulaAltura, (celulaLargura * aspecto) + alturaLegenda + 10);
			// imagemLargura is the width the image can actually take in the cell. Example: 4 photos,
			// 495x600 area, gap 12, caption 16, aspect .72 gives 2x2 cells of 241.5 wide. The
			// height is capped to 199.88, so imagemLargura = min(241.5, 183.88/.72) = 241.5.
			var imagemLargura = Math.Min(celulaLargura, Math.Max(celulaAltura - alturaLegenda, 1) / aspecto);

			if (imagemLargura > melhor.imagemLargura)
			{
				melhor = (colunas, linhas, celulaLargura, celulaAltura, imagemLargura);
			}
		}

		// No layout was accepted, for example 13 or more photos, so all photos go in one row.
		if (melhor.celulaLargura <= 0)
		{
			var larguraPorFoto = (largura - (espaco * (quantidade - 1))) / quantidade;
			var alturaPorFoto = Math.Min(altura, (larguraPorFoto * aspecto) + alturaLegenda + 10);
			melhor = (quantidade, 1, larguraPorFoto, alturaPorFoto, larguraPorFoto);
		}

		return (melhor.colunas, melhor.linhas, melhor.celulaLargura, melhor.celulaAltura);
	}
}
