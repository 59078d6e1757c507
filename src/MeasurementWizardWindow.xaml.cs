using System.Windows;
using GalaSoft.MvvmLight.Messaging;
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

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // The wizard sends this itself when it asks to close; a window closed by the user
            // tells the measurement view models here.
            if (!closeRequested)
                Messenger.Default.Send(new MeasurementWindowClosing());
        }
    }
}
