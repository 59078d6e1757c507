using System.IO;
using RALRITEC.ViewModels;
using Xunit;

using Settings = RALRITEC.Properties.Settings;

// Mono's settings provider isn't safe when two threads load Settings.Default at once, and the
// tests share those settings: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALRITEC.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Report folders already set keep a view model from creating them.
        /// </summary>
        internal static void UseExistingReportFolders()
        {
            Settings.Default.OfficialReportDirectory = Path.GetTempPath();
            Settings.Default.GeneralMeasurementsDirectory = Path.GetTempPath();
        }

        [Fact]
        public void UserInfoReadsTheCompanySettingsAndSavesOnlyWithNameAddressAndContact()
        {
            UseExistingReportFolders();
            Settings.Default.CompanyName = "Acme";
            Settings.Default.CompanyAddress = "1 Road";
            Settings.Default.CompanyAddress2 = string.Empty;
            Settings.Default.CompanyContact = string.Empty;

            var vm = new UserInfoViewModel();

            Assert.Equal("Acme", vm.CompanyName);
            Assert.Equal("1 Road", vm.CompanyAddress);
            Assert.False(vm.SaveCommand.CanExecute(null));
            vm.CompanyContact = "Ann";
            Assert.True(vm.SaveCommand.CanExecute(null));
            Settings.Default.CompanyName = string.Empty;
            Settings.Default.CompanyAddress = string.Empty;
        }
    }
}
