/*
 * Base view model that gives every screen the shared report folders, the company details used on
 * reports, the application mode and a device-error indicator with a command to show the error
 * text. Each constructor call refreshes the static key and mode, creates and saves the two report
 * folders under the machine-wide application data folder if the settings hold none, and subscribes
 * the instance to device error messages from the MVVM Light messenger. Error messages flow through
 * OnErrorsDetected into ErrorsDetected, which raises IsErrorsDetected and re-queries commands;
 * DisplayErrors later shows the stored text.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using RALRITEC.Commands;
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;

using SettingsProperties = RALRITEC.Properties.Settings;

namespace RALRITEC.ViewModels
{
    /// <summary>
    /// Base class for all ViewModel classes in the application.
    /// It provides support for property change notifications 
    /// and shared report and company settings.  This class is abstract.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        private string errorsDetected;

        /// <summary>
        /// Static, so every constructor call overwrites the values that all existing instances see.
        /// </summary>
        protected static string applicationKey;
        protected static AppMode applicationMode;

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ViewModelBase()
        {
            // The key and mode are re-read on each construction, so the mode properties follow the
            // most recent constructor call.
            applicationKey = FingerPrint.Value();
            applicationMode = ApplicationMode.Value();
            errorsDetected = string.Empty;

            // A folder is created only when the saved setting is null or empty. Once a path is
            // stored, later instances reuse it even if the folder no longer exists.
            if (string.IsNullOrEmpty(OfficialReportsDirectory))
            {
                //  Creates a designated folder for saving all data file   
                OfficialReportsDirectory = CreateReportFolder("OfficialReports");
            }

            if (string.IsNullOrEmpty(GeneralReportsDirectory))
            {
                //  Creates a designated folder for saving all data file   
                GeneralReportsDirectory = CreateReportFolder("GeneralReports");
            }

            // The command needs no CanExecute check and always shows whatever text is currently
            // stored, including an empty string.
            DisplayErrors = new RelayCommand(() => ShowErrorsDetected());

            //  Register for messages reporting errors detected by a device.
            Messenger.Default.Register<DeviceErrorMessage>(this, (msg) => OnErrorsDetected(msg.ErrorText));
        }

        #endregion // Constructor

        #region Public

        /// <summary>
        /// Reads and writes the application settings directly rather than a field. The setter saves
        /// to disk only when the value changes and raises no PropertyChanged, so bindings are not
        /// told about a new path.
        /// </summary>
        public string OfficialReportsDirectory
        {
            get { return SettingsProperties.Default.OfficialReportDirectory; }
            set
            {
                if (SettingsProperties.Default.OfficialReportDirectory != value)
                {
                    SettingsProperties.Default.OfficialReportDirectory = value;
                    SettingsProperties.Default.Save();
                }
            }
        }

        public string GeneralReportsDirectory
        {
            get { return SettingsProperties.Default.GeneralMeasurementsDirectory; }
            set
            {
                if (SettingsProperties.Default.GeneralMeasurementsDirectory != value)
                {
                    SettingsProperties.Default.GeneralMeasurementsDirectory = value;
                    SettingsProperties.Default.Save();
                }
            }
        }

        /// <summary>
        /// Compares against the static mode, so the result is the same for every instance.
        /// </summary>
        public bool IsConformanceMode
        {
            get
            {
                return applicationMode == AppMode.Conformance;
            }
        }

        public bool IsNormalMode
        {
            get
            {
                return applicationMode == AppMode.Normal;
            }
        }

        #region Report

        #region CompanyName

        string companyName;

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes, which avoids
        /// needless binding updates. The other company properties follow the same pattern.
        /// </summary>
        public string CompanyName
        {
            get
            {
                return companyName;
            }
            set
            {
                if (companyName != value)
                {
                    companyName = value;
                    OnPropertyChanged("CompanyName");
                }
            }
        } 

        #endregion CompanyName

        #region CompanyAddress

        string companyAddress;

        public string CompanyAddress
        {
            get
            {
                return companyAddress;
            }
            set
            {
                if (companyAddress != value)
                {
                    companyAddress = value;
                    OnPropertyChanged("CompanyAddress");
                }
            }
        }
        #endregion CompanyAddress

        #region CompanyAddress2

        string companyAddress2;

        public string CompanyAddress2
        {
            get
            {
                return companyAddress2;
            }
            set
            {
                if (companyAddress2 != value)
                {
                    companyAddress2 = value;
                    OnPropertyChanged("CompanyAddress2");
                }
            }
        }
        #endregion CompanyAddress2

        #region CompanyContact

        string companyContact;

        public string CompanyContact
        {
            get
            {
                return companyContact;
            }
            set
            {
                if (companyContact != value)
                {
                    companyContact = value;
                    OnPropertyChanged("CompanyContact");
                }
            }
        }
        #endregion CompanyContact

        /// <summary>
        /// Copies the four saved company values into the notifying properties and reports whether
        /// the required ones are filled. Only the name, address and contact are checked. For
        /// example, an empty CompanyAddress2 with the other three set still returns true, while an
        /// empty contact returns false.
        /// </summary>
        public bool ReadCompanyInfoSettings()
        {
            CompanyName = SettingsProperties.Default.CompanyName;
            CompanyAddress = SettingsProperties.Default.CompanyAddress;
            CompanyAddress2 = SettingsProperties.Default.CompanyAddress2;
            CompanyContact = SettingsProperties.Default.CompanyContact;

            return !string.IsNullOrEmpty(CompanyName) &&
                   !string.IsNullOrEmpty(CompanyAddress) &&
                   !string.IsNullOrEmpty(CompanyContact);
        }

        #endregion

        #region Output dir

        /// <summary>
        /// Opens a folder picker that starts at the saved folder for the given mode and returns the
        /// chosen path, or an empty string on Cancel. The choice is not written back to the
        /// settings, so the caller has to store it if it should persist.
        /// </summary>
        public string GetDirectoryLocation(MeasurementMode measurementMode)
        {
            var currentFolder = measurementMode == MeasurementMode.Official ? OfficialReportsDirectory : GeneralReportsDirectory;

            var outputFolder = string.Format("{0}: {1}", Strings.T_Current_folder, currentFolder);

            var directoryDialog = new System.Windows.Forms.FolderBrowserDialog();
            directoryDialog.SelectedPath = currentFolder;
            directoryDialog.Description = outputFolder;
            // Only Cancel is treated as no choice. Any other dialog result falls through and
            // returns a path.
            if (directoryDialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return string.Empty;

            // If the user confirms without changing the selection, the current folder is returned
            // unchanged.
            if (directoryDialog.SelectedPath != currentFolder)
            {
                currentFolder = directoryDialog.SelectedPath;
            }
            return currentFolder;
        }
        #endregion
        #endregion Public

        #region Called on change

        private void ShowErrorsDetected()
        {
            MessageBox.Show(errorsDetected, Strings.T_Errors_Detected, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Called from the messenger callback. InvalidateRequerySuggested makes WPF re-evaluate the
        /// CanExecute state of commands, so controls tied to the error state refresh.
        /// </summary>
        private void OnErrorsDetected(string errText)
        {
            ErrorsDetected = errText;
            CommandManager.InvalidateRequerySuggested();
        }
        #endregion

        #region Private

        /// <summary>
        /// Resolves the machine-wide application data folder once, when the type is initialised,
        /// and shares it between all instances.
        /// </summary>
        static string commonAppDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Builds the three-level path data folder, application folder, then the named report
        /// folder, creating each level that is missing. Each creation failure is shown in a message
        /// box and the method carries on, so the returned path may point to a folder that does not
        /// exist.
        /// </summary>
        private string CreateReportFolder(string name)
        {
            string reportFolder;
            string  dataFolder;
            string appFolder;


            // Get path of DataFolder using Environment Class

            dataFolder = Path.Combine(commonAppDataDirectory, "TELDEVIA");

            if (!Directory.Exists(dataFolder))
            {

                try
                {
                    DirectoryInfo dInfo = Directory.CreateDirectory(dataFolder);
                    //Allow all users modify permissions
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();
                    // The built-in Users group is given Modify rights so that non-administrator
                    // accounts can write under this shared machine-wide location.
                    SecurityIdentifier id = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    // This rule has no inheritance flags, so it applies to the top data folder
                    // itself and not to its contents.
                    FileSystemAccessRule fsarSet = new FileSystemAccessRule(id, FileSystemRights.Modify, AccessControlType.Allow);
                    bool bResult;
                    dSecurity.ModifyAccessRule(AccessControlModification.Add, fsarSet, out bResult);
                    dInfo.SetAccessControl(dSecurity);
                }
                catch (Exception ex)
                {
                    var message = string.Format("{0}:{1}", Strings.T_Unable_to_create_folder, ex.Message);
                    MessageBox.Show(message, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }

            //  Get path of application data folder
            appFolder = Path.Combine(dataFolder, "Nanoparticle Emission Tester");
            if (!Directory.Exists(appFolder))
            {
                try
                {
                    DirectoryInfo dInfo = Directory.CreateDirectory(appFolder);
                    //Allow all users modify permissions
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();
                    SecurityIdentifier id = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    // ContainerInherit and ObjectInherit together with InheritOnly make the rule
                    // apply to subfolders and files but not to the application folder itself. The
                    // report folders created below therefore get Modify rights for Users through
                    // inheritance.
                    FileSystemAccessRule fsarSet = new FileSystemAccessRule(id,
                        FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly,
                        AccessControlType.Allow);
                    bool bResult;
                    dSecurity.ModifyAccessRule(AccessControlModification.Add, fsarSet, out bResult);
                    dInfo.SetAccessControl(dSecurity);
                }
                catch (Exception ex)
                {
                    var message = string.Format("{0}:{1}", Strings.T_Unable_to_create_folder, ex.Message);
                    MessageBox.Show(message, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }

            // Get path of report folder

            reportFolder = Path.Combine(appFolder, name);

            // No rule is added here. Access comes from the inheritable rule set on the parent
            // folder.
            if (!Directory.Exists(reportFolder))
            {
                try
                {
                    DirectoryInfo dInfo = Directory.CreateDirectory(reportFolder);
                }

                catch (Exception ex)
                {
                    var message = string.Format("{0}:{1}", Strings.T_Unable_to_create_folder, ex.Message);
                    MessageBox.Show(message, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            return reportFolder;
        }
        #endregion

        #region ErrorsDetected

        /// <summary>
        /// Protected setter that derived view models can also use. Only IsErrorsDetected is raised,
        /// because that computed flag is the value bindings depend on.
        /// </summary>
        protected string ErrorsDetected
        {
            get
            {
                return errorsDetected;
            }
            set
            {
                if (errorsDetected != value)
                {
                    errorsDetected = value;
                    OnPropertyChanged("IsErrorsDetected");
                }
            }
        }

        /// <summary>
        /// True for any non-empty text. Both null and an empty string count as no errors.
        /// </summary>
        public bool IsErrorsDetected
        {
            get
            {
                return !string.IsNullOrEmpty(errorsDetected);
            }
        }

        public ICommand DisplayErrors { get; private set; }

        #endregion ErrorsDetected

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check covers the case where no one has subscribed yet, since raising an event
        /// with no handlers would throw.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
