/*
 * Shows a user-info view model and gives it a close request that closes this window, replacing any
 * request it already held.
 */
using RALRITEC.ViewModels;
using System.Windows;

namespace RALRITEC
{
    /// <summary>
    /// Interaction logic for UserInfoWindow.xaml
    /// </summary>
    public partial class UserInfoWindow : Window
    {
        public UserInfoWindow(UserInfoViewModel vm)
        {
            InitializeComponent();

            this.DataContext = vm;
            vm.RequestClose = new System.Action(() => { Close(); } );
        }
    }
}
