/*
 * Shows a properties view model, closes through the model's close action, and blocks closing while
 * the model is busy.
 */
using RALRITEC.ViewModels;
using System.Windows;

namespace RALRITEC
{
    /// <summary>
    /// Interaction logic for PropertiesWindow.xaml
    /// </summary>
    public partial class PropertiesWindow : Window
    {
        private PropertiesViewModelBase _vm;

        public PropertiesWindow(PropertiesViewModelBase vm)
        {
            
            InitializeComponent();

            _vm = vm;
            DataContext = vm;
            if (vm.CloseAction == null)
                vm.CloseAction = new System.Action( () => { Close(); } );
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling here also stops the title-bar close button, which the model's close
            // command cannot reach.
            if (_vm.IsWorkerBusy)
                e.Cancel = true;
        }
    }
}
