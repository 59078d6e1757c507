using System;
using System.Windows;
using System.Windows.Input;
using RALRITEC.Commands;
using RALRITEC.Resources;

using SettingsProperties = RALRITEC.Properties.Settings;

namespace RALRITEC.ViewModels
{
    /// <summary>
    /// The company information that an official report carries, asked for before an official run
    /// when the settings don't hold it.
    /// </summary>
    public class UserInfoViewModel : ViewModelBase
    {
        public UserInfoViewModel()
        {
            ReadCompanyInfoSettings();

            // Name, address and contact are required; the second address line is optional.
            SaveCommand = new RelayCommand(() => Save(),
                () => !string.IsNullOrEmpty(CompanyName) && !string.IsNullOrEmpty(CompanyAddress) && !string.IsNullOrEmpty(CompanyContact));
        }

        public Action RequestClose { get; set; }

        public ICommand SaveCommand { get; private set; }

        private void Save()
        {
            try
            {
                SettingsProperties.Default.CompanyName = CompanyName;
                SettingsProperties.Default.CompanyAddress = CompanyAddress;
                SettingsProperties.Default.CompanyAddress2 = CompanyAddress2;
                SettingsProperties.Default.CompanyContact = CompanyContact;
                SettingsProperties.Default.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}: {1}", Strings.T_Unable_to_save_user_information, ex.Message),
                    Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (RequestClose != null)
                RequestClose();
        }
    }
}
