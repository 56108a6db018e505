/*
 * Agenda view whose content and behaviour come entirely from its XAML.
 */
namespace OblaVo.Desktop.Views;

public partial class AgendaView
{
    public AgendaView()
    {
        InitializeComponent();
    }
}
