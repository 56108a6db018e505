using System.Windows.Controls;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Editor de laudo médico.
/// </summary>
public partial class LaudoModelosView : UserControl
{
    /// <summary>
    /// This code-behind only loads the XAML; the behaviour lives in its bindings.
    /// </summary>
    public LaudoModelosView()
    {
        InitializeComponent();
    }
}
