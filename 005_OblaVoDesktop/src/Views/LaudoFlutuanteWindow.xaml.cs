using System.Windows;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Janela auxiliar que exibe o laudo do procedimento fora da aba "Laudos".
/// </summary>
public partial class LaudoFlutuanteWindow : Window
{
    private readonly Action? _aoFechar;

    /// <summary>
    /// The constructor is private, so every window comes from Abrir, which also hides the report's
    /// back button. Building the window directly would leave that button showing.
    /// </summary>
    private LaudoFlutuanteWindow(ReportViewModel laudo, string titulo, Action? aoFechar)
    {
        InitializeComponent();
        Laudo = laudo;
        AoFechar = aoFechar;
        _aoFechar = aoFechar;

        // A blank or whitespace title falls back to a generic caption. Any other title is trimmed,
        // so "  Ana " gives "Laudo de Ana".
        ResumoJanela = string.IsNullOrWhiteSpace(titulo)
            ? "Laudo do procedimento"
            : $"Laudo de {titulo.Trim()}";
        // The window binds to itself, so the XAML reaches the report through Laudo and the caption
        // through ResumoJanela.
        DataContext = this;

        Closed += OnClosed;
    }

    /// <summary>O laudo exibido nesta janela.</summary>
    public ReportViewModel Laudo { get; }

    /// <summary>Resumo curto que identifica de qual exame é o laudo aberto.</summary>
    public string ResumoJanela { get; }

    private Action? AoFechar { get; }

    /// <summary>
    /// Abre uma nova janela flutuante para o laudo informado.
    /// </summary>
    public static LaudoFlutuanteWindow Abrir(
        Window owner,
        ReportViewModel laudo,
        string titulo,
        Action? aoFechar = null)
    {
        ArgumentNullException.ThrowIfNull(laudo);

        var janela = new LaudoFlutuanteWindow(laudo, titulo, aoFechar);
        // Na janela o botão "Voltar" fica escondido; o próprio fechamento da janela é o caminho de volta.
        laudo.MostrarBotaoVoltar = false;
        // Only a visible owner is attached. A null or hidden owner leaves the window unowned.
        if (owner is not null && owner.IsVisible)
        {
            janela.Owner = owner;
        }

        // The window is not modal: Abrir returns at once and the main window stays usable.
        janela.Show();
        janela.Activate();
        return janela;
    }

    private void OnFixarAlterado(object sender, RoutedEventArgs eventArgs)
    {
        // Pinning follows the checkbox, and a null (indeterminate) state counts as unpinned.
        Topmost = FixarNaFrente.IsChecked == true;
    }

    private void OnFechar(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    /// <summary>
    /// The back button is restored before the callback runs, so the callback sees the report in its
    /// normal state.
    /// </summary>
    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        Laudo.MostrarBotaoVoltar = true;
        _aoFechar?.Invoke();
    }
}
