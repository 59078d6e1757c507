using System.ComponentModel;
using System.Windows;
using RALRITEC.ViewModels;

namespace RALRITEC
{
    /// <summary>
    /// Interaction logic for MeasurementWizardWindow.xaml
    /// </summary>
    public partial class MeasurementWizardWindow : Window
    {
        private bool closeRequested;

        public MeasurementWizardWindow(MeasurementWizardViewModel vm)
        {
            InitializeComponent();

            DataContext = vm;
            vm.RequestClose = () =>
            {
                closeRequested = true;
                Close();
            };
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The title bar's close acts as Cancel: it is refused while Cancel is disabled, and
            // otherwise the wizard closes the window through RequestClose. Close can't be called
            // while the window is closing, so Cancel runs after this handler.
            if (closeRequested)
                return;
            e.Cancel = true;
            var vm = (MeasurementWizardViewModel)DataContext;
            if (vm.CancelCommand.CanExecute(null))
                Dispatcher.BeginInvoke(new System.Action(() => vm.CancelCommand.Execute(null)));
        }
    }
}
