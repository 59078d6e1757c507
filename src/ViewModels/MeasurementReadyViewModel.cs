/*
 * Measurement step view model that counts as valid only when its data source reports a device, and
 * always shows the same localized title.
 */
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using RALRITEC.Models;
using RALRITEC.Services;

namespace RALRITEC.ViewModels
{
    public class MeasurementReadyViewModel : MeasurementViewModelBase
    {
        public MeasurementReadyViewModel(MeasurementRecord m, IMeasurementDataSource provider, IDialogService dlgService)
            : base(m, provider, dlgService)
        {
        }

        internal override bool IsValid()
        {
            // Validity follows the provider's live device flag.
            return provider.DeviceFound;
        }

        public override string DisplayName
        {
            get
            {
                return Resources.Strings.T_Official_Measurement_Ready;
            }
            // Assignments are ignored, so the title can't be changed.
            set
            {
            }
        }
    }
}
