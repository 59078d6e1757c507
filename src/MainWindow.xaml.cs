using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using RALRITEC.ViewModels;

namespace RALRITEC
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // The view model hooks App.Current.MainWindow's Closing and ContentRendered, so it is
            // created once this window is the application's main window.
            DataContext = new MainWindowViewModel();

            // The view models ask for their dialogs through these messages; each is shown modally
            // and its callback gets the dialog's result and the same view model.
            Messenger.Default.Register<ModalMessage<MeasurementWizardViewModel>>(this,
                msg => ShowModal(new MeasurementWizardWindow(msg.ViewModel), msg));
            Messenger.Default.Register<ModalMessage<DiagnosticsViewModel>>(this,
                msg => ShowModal(new PropertiesWindow(msg.ViewModel), msg));
            Messenger.Default.Register<ModalMessage<SettingsViewModel>>(this,
                msg => ShowModal(new PropertiesWindow(msg.ViewModel), msg));
        }

        private void ShowModal<TViewModel>(Window dialog, ModalMessage<TViewModel> msg)
        {
            dialog.Owner = this;
            bool result = dialog.ShowDialog() == true;
            if (msg.Callback != null)
                msg.Callback(result, msg.ViewModel);
        }
    }
}
