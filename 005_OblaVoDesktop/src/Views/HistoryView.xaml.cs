/*
 * Passes a left-button release on a procedure list item to the view model's
 * SelectProcedureFromList. It does so only when the view's DataContext, the sender and the item's
 * data all have the expected types.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }

    private void ProcedureItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is HistoryViewModel vm
            && sender is ListBoxItem item
            && item.DataContext is ProcedureListItemUiModel procedure)
        {
            vm.SelectProcedureFromList(procedure);
        }
    }

}
