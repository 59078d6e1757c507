/*
 * View model for the official measurement setup step, built on the shared measurement base, which
 * adds a readiness check and a fixed localized title.
 */
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;
using System.ComponentModel;
using System.Windows.Threading;

namespace RALRITEC.ViewModels
{
    public class MeasurementSetupViewModel : MeasurementViewModelBase
    {

        #region constructors

        public MeasurementSetupViewModel(MeasurementRecord m, IMeasurementDataSource provider, IDialogService dlgService) : base(m, provider, dlgService)
        {

        }

        #endregion


        /// <summary>
        /// Returns true only when all five machine and engine text fields are non-empty, the
        /// inherited setup-validity flag is set and the provider reports a device found.
        /// </summary>
        internal override bool IsValid()
        {
            if (string.IsNullOrEmpty(MachineMake) || string.IsNullOrEmpty(MachineModel) ||
                string.IsNullOrEmpty(MachineOperator) || string.IsNullOrEmpty(MachineId) ||
                string.IsNullOrEmpty(EngineId) || !allOfficialSetupPropertiesValid || !provider.DeviceFound)
            {
                return false;
            }
            return true;
        }

        #region public properties
        public override string DisplayName
        {
            get { return Strings.T_Official_Measurement_Setup; }
            // Assignments are ignored, so the title always comes from the resource string.
            set { }
        }
        #endregion
    }

}
