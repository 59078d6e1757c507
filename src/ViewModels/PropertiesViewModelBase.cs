/*
 * Base for property-tab view models: holds the data source and dialog service, exposes device
 * details read straight from the source, and offers a close command. The command calls a close
 * action that the hosting window supplies, and is disabled while IsWorkerBusy is true.
 */
using RALRITEC.Commands;
using RALRITEC.Resources;
using RALRITEC.Services;
using System;
using System.Windows.Input;

namespace RALRITEC.ViewModels
{
    //From PropertiesWindowViewModel base class for all Property tabs with IP address and "CLOSE"
    //  NOTE: For this solution ipaddress is the key property for any tab
    //        The IP address may be from the main window, or can be set here
    //
    public abstract class PropertiesViewModelBase : ViewModelBase
    {
        protected readonly IMeasurementDataSource _provider;
        protected readonly IDialogService _dialogService;

        protected string _displayName;

        public Action CloseAction { get; set; }
        private bool _isWorkerBusy;

        public PropertiesViewModelBase(IMeasurementDataSource provider, IDialogService dlgService)
        {
            _provider = provider;
            _dialogService = dlgService;
            // The IPAddress property reads and writes the data source directly, so this assignment
            // stores nothing in the view model.
            IPAddress = provider.IpAddress;

            //close command implementation
            CloseCommand = new RelayCommand(() => this.CloseWindow(), () => this.CanClose());
        }

        public ICommand CloseCommand { get; private set; }

        public PropertiesViewModelBase CurrentView
        {
            get { return this; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        /// <summary>
        /// Model, FirmwareVersion and Serial pass through to the data source and raise no change
        /// notifications of their own.
        /// </summary>
        public string Model
        {
            get { return _provider.Model; }
        }

        public string FirmwareVersion
        {
            get { return _provider.FirmwareVersion; }
        }

        public string Serial
        {
            get { return _provider.Serial; }
        }


        public string IPAddress
        {
            get { return _provider.IpAddress; }
            set { _provider.IpAddress = value; }
        }

        public string Manufacturer
        {
            get
            {
                // Empty until the data source reports a device was found.
                return (_provider.DeviceFound) ? Resources.Strings.T_TELDEVIA_Inc : string.Empty;
            }
        }

        public string ApplicationKey
        {
            get
            {
                return ViewModelBase.applicationKey;
            }
        }

        public bool IsWorkerBusy
        {
            get { return _isWorkerBusy; }
            // Notifications fire only on an actual change, and include WorkerBusyMessage and
            // IsWorkerNotBusy so bound text and inverted flags refresh with it.
            set
            {
                if (_isWorkerBusy != value)
                {
                    _isWorkerBusy = value;
                    OnPropertyChanged("WorkerBusyMessage");
                    OnPropertyChanged("IsWorkerBusy");
                    OnPropertyChanged("IsWorkerNotBusy");
                }
            }
        }

        /// <summary>
        /// Setting this raises no notification, so a new message shows only when IsWorkerBusy next
        /// changes.
        /// </summary>
        public string WorkerBusyMessage { get; set; }

        public bool IsWorkerNotBusy
        {
            get { return !_isWorkerBusy; }
        }

        /// <summary>
        /// Closing is allowed only while no work is running; the window's closing handler enforces
        /// the same rule for other ways of closing.
        /// </summary>
        private bool CanClose()
        {
            return this.IsWorkerNotBusy;
        }

        private void CloseWindow()
        {
            // With no close action set, the command does nothing.
            if (CloseAction != null)
                CloseAction();
        }
    }
}
