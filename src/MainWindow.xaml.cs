using System.Windows;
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
        }
    }
}
