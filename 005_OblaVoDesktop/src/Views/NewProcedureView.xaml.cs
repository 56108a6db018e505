using System.Windows.Controls;

namespace OblaVo.Desktop.Views;

/// <summary>
/// Modal de "Novo Exame".
/// </summary>
public partial class NewProcedureView : UserControl
{
    /// <summary>
    /// This code-behind only loads the XAML.
    /// </summary>
    public NewProcedureView()
    {
        InitializeComponent();
    }
}
