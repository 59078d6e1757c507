/*
 * Backs the Settings dialog. Connect tries the instrument at the entered address on a fixed port,
 * keeps the address in the user settings only when that succeeds, and warns otherwise. ClearData
 * asks for confirmation and then clears the instrument's records on a BackgroundWorker. While that
 * runs, IsWorkerBusy disables both commands and a DeviceBusyMessage tells other listeners. Both
 * are cleared in the completion handler, which runs back on the UI thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using RALRITEC.Commands;
using RALRITEC.Resources;
using RALRITEC.Services;

namespace RALRITEC.ViewModels
{
    /// <summary>
    /// The Settings window: the instrument's IP address and connection, and clearing the records
    /// it holds.
    /// </summary>
    public class SettingsViewModel : PropertiesViewModelBase
    {
        /// <summary>
        /// Every connection from this dialog uses this port; only the address comes from the user.
        /// </summary>
        private const int NanoTestPort = 3602;

        public SettingsViewModel(IMeasurementDataSource provider, IDialogService dlgService)
            : base(provider, dlgService)
        {
            DisplayName = Strings.T_Settings;

            ConnectCommand = new RelayCommand(() => Connect(), () => IsWorkerNotBusy);
            // Clearing also needs a found device, so it stays disabled until a connection has
            // succeeded.
            ClearDataCommand = new RelayCommand(() => ClearData(), () => IsWorkerNotBusy && _provider.DeviceFound);
        }

        public ICommand ConnectCommand { get; private set; }

        public ICommand ClearDataCommand { get; private set; }

        private void Connect()
        {
            string address = IPAddress;
            // The connection is made on the UI thread, so the window waits until ConnectToDevice
            // returns.
            if (_provider.ConnectToDevice(address, NanoTestPort, true))
            {
                // The address is saved only after a successful connect, so a wrong entry never
                // replaces the stored one.
                Properties.Settings.Default.IpAddress = address;
                Properties.Settings.Default.Save();
            }
            else
            {
                _dialogService.MessageBoxShow(string.Format("{0} {1}", Strings.T_Unable_to_connect_to, address),
                    Strings.T_Connection_Failed, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The instrument's model, serial and firmware change with the connection.
            OnPropertyChanged(string.Empty);
        }

        private void ClearData()
        {
            string question = string.Format("{0} {1}", Strings.T_You_are_about_to_delete, Strings.T_Are_you_sure);
            if (_dialogService.MessageBoxShow(question, Strings.T_Clear_All_Logged_Data_Records,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // Any answer but Yes leaves the records untouched.
                return;
            }

            // The result is written on the worker thread and read in the completion handler, which
            // runs only after DoWork has finished.
            bool cleared = false;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (o, ea) =>
                {
                    cleared = _provider.ClearLoggedData();
                };
            worker.RunWorkerCompleted += (o, ea) =>
                {
                    // The busy flag is cleared first, and the requery then re-enables the commands
                    // without waiting for the next input event.
                    IsWorkerBusy = false;
                    Messenger.Default.Send(new DeviceBusyMessage(false));
                    CommandManager.InvalidateRequerySuggested();

                    if (!cleared)
                    {
                        // The reason comes from the provider's GetLastError.
                        _dialogService.MessageBoxShow(string.Format("{0}: {1}", Strings.T_Command_failed, _provider.GetLastError()),
                            Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };

            // The message is set before the busy flag, whose setter announces it.
            WorkerBusyMessage = Strings.T_Please_wait_while_the_data_records_are_being_cleared;
            // Other listeners are told the device is busy before the flag is set and the work
            // begins.
            Messenger.Default.Send(new DeviceBusyMessage(true));
            IsWorkerBusy = true;
            worker.RunWorkerAsync();
        }
    }
}
