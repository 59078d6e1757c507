using System.Windows;

namespace RALRITEC.Services
{
    /// <summary>
    /// Shows messages to the user; view models take it so that they need no window of their own.
    /// </summary>
    public interface IDialogService
    {
        MessageBoxResult MessageBoxShow(string message);
        MessageBoxResult MessageBoxShow(string message, string caption, MessageBoxButton button, MessageBoxImage icon);
    }

    public class DialogService : IDialogService
    {
        public MessageBoxResult MessageBoxShow(string message)
        {
            return MessageBox.Show(message);
        }

        public MessageBoxResult MessageBoxShow(string message, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(message, caption, button, icon);
        }
    }
}
