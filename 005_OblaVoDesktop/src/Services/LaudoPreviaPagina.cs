using System.Windows.Media.Imaging;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Uma página da prévia do laudo: <c>Numero</c> começa em 1, <c>Rotulo</c> é o texto de tela
/// e <c>Imagem</c> é a página renderizada.
/// </summary>
public sealed record LaudoPreviaPagina(int Numero, string Rotulo, BitmapSource Imagem);
