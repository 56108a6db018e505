using System.Windows.Controls;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Painel de controle da camera.
/// </summary>
public partial class CameraControlPanel
{
    /// <summary>
    /// Only loads the XAML.
    /// </summary>
    public CameraControlPanel()
    {
        InitializeComponent();
    }
}
