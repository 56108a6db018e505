/*
 * Forwards edits in the cloud activation and trial quota fields to the settings view model, and
 * records which report cell last got focus. It also watches the view model's ActiveCloudPanel
 * changes to scroll the cloud storage area to the panel now shown, and to focus a field in it. The
 * PropertyChanged subscription follows the DataContext, so only the current view model drives this
 * view. Scrolling and focusing are queued at ContextIdle priority, so they run after the newly
 * shown panel has been laid out.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using OblaVo.Desktop.ViewModels;

/// <summary>
/// Interaction logic for SettingsView.xaml
/// </summary>
namespace OblaVo.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
            // The view model may be assigned after construction or replaced later, so subscription
            // is handled whenever the DataContext changes rather than here.
            this.DataContextChanged += this.OnDataContextChanged;
        }

        private void CloudActivationField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
        {
            if (this.DataContext is SettingsViewModel settings)
            {
                settings.NotifyCloudActivationInputChanged();
            }
        }

        private void ReportCell_GotFocus(object sender, RoutedEventArgs eventArgs)
        {
            // The focused element's own DataContext is the cell, as in an item template; if any of
            // the three checks fails, the selection is left unchanged.
            if (sender is FrameworkElement element
                && element.DataContext is OblaVo.Desktop.Models.ReportCellSettings cell
                && this.DataContext is SettingsViewModel settings)
            {
                settings.SelectedReportCell = cell;
            }
        }

        private void TrialQuotaField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs eventArgs)
        {
            if (this.DataContext is SettingsViewModel settings)
            {
                settings.NotifyTrialQuotaInputChanged();
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.OldValue is SettingsViewModel oldSettings)
            {
                oldSettings.PropertyChanged -= this.OnViewModelPropertyChanged;
            }

            if (eventArgs.NewValue is SettingsViewModel newSettings)
            {
                newSettings.PropertyChanged += this.OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            // Every other property name is ignored, as is any sender that is not a
            // SettingsViewModel.
            if (eventArgs.PropertyName != nameof(SettingsViewModel.ActiveCloudPanel) || sender is not SettingsViewModel settings)
            {
                return;
            }

            // The panels are checked in a fixed order and each branch returns, so only the first
            // visible one acts; if both the trial and activation panels were visible, only the
            // trial form would be focused.
            if (settings.IsFreeTrialPanelVisible)
            {
                // BeginInvoke at ContextIdle waits until binding and layout have run, so the panel
                // has a real position and its text box can take focus.
                this.Dispatcher.BeginInvoke(this.FocusFreeTrialForm, System.Windows.Threading.DispatcherPriority.ContextIdle);
                return;
            }

            if (settings.IsActivationPanelVisible)
            {
                this.Dispatcher.BeginInvoke(this.FocusActivationForm, System.Windows.Threading.DispatcherPriority.ContextIdle);
                return;
            }

            if (settings.IsInitialCloudPanelVisible)
            {
                this.Dispatcher.BeginInvoke(this.FocusInitialCloudSetup, System.Windows.Threading.DispatcherPriority.ContextIdle);
                return;
            }

            if (settings.IsBuyPanelVisible)
            {
                this.Dispatcher.BeginInvoke(() => this.ScrollTo(this.BuyPanelRoot), System.Windows.Threading.DispatcherPriority.ContextIdle);
                return;
            }

            if (settings.IsPlansPanelVisible)
            {
                this.Dispatcher.BeginInvoke(() => this.ScrollTo(this.PlansPanelRoot), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void FocusFreeTrialForm()
        {
            this.ScrollTo(this.FreeTrialPanelRoot);
            this.TrialNameTextBox.Focus();
        }

        private void FocusActivationForm()
        {
            // When an email is already filled in, the cursor goes straight to the activation code;
            // otherwise it starts at the email field.
            if (this.DataContext is SettingsViewModel settings && !string.IsNullOrWhiteSpace(settings.Settings.CloudEmail))
            {
                this.ScrollTo(this.CloudActivationCodeTextBox);
                this.CloudActivationCodeTextBox.Focus();
                return;
            }

            this.ScrollTo(this.CloudEmailTextBox);
            this.CloudEmailTextBox.Focus();
        }

        private void FocusInitialCloudSetup() => this.ScrollTo(this.InitialCloudSetupPanelRoot);

        private void ScrollTo(FrameworkElement element)
        {
            element.BringIntoView();
            // The element's top relative to the viewer plus the current offset gives its position
            // in the scrolled content, and 16 px is kept as a margin above it; an element 120 px
            // below the viewer's top at offset 300 scrolls to 404.
            this.CloudStorageScrollViewer.ScrollToVerticalOffset(element.TranslatePoint(new Point(0, 0), this.CloudStorageScrollViewer).Y + this.CloudStorageScrollViewer.VerticalOffset - 16);
        }
    }
}
