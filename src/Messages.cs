using System;
using GalaSoft.MvvmLight.Messaging;
using RALRITEC.Models;

namespace RALRITEC
{
    /// <summary>
    /// Notify users that the measurement is complete
    /// </summary>
    class MeasurementCompleteMessage : MessageBase
    {
        /// <summary>
        /// May be null, while MeasurementStatus is always set by the constructor.
        /// </summary>
        public MeasurementResult? MeasurementResult { get; set; }

        public MeasurementStatus MeasurementStatus { get; set; }

        public MeasurementCompleteMessage(MeasurementStatus status, MeasurementResult? result)
        {
            MeasurementStatus = status;
            MeasurementResult = result;
        }
    }

    /// <summary>
    /// Notify user that an error occured on the device
    /// </summary>
    class DeviceErrorMessage : MessageBase
    {
        public string ErrorText { get; set; }

        public DeviceErrorMessage(string msg)
        {
            ErrorText = msg;
        }
    }

    /// <summary>
    /// Notify measurements view model that the window was closed outside of its control
    /// </summary>
    class MeasurementWindowClosing : MessageBase
    {
        /// <summary>
        /// Carries no data; receiving this message type is the whole signal.
        /// </summary>
        public MeasurementWindowClosing() { }
    }

    /// <summary>
    /// Notify view models that the device is busy
    /// </summary>
    class DeviceBusyMessage : MessageBase
    {
        /// <summary>
        /// True when the device becomes busy, false when it is reported free again.
        /// </summary>
        public bool IsBusy { get; set; }

        public DeviceBusyMessage(bool isBusy)
        {
            IsBusy = isBusy;
        }
    }


    /// <summary>
    /// Displays a view modally
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model</typeparam>
    public class ModalMessage<TViewModel> : MessageBase
    {
        /// <summary>
        /// The type of view model being displayed
        /// </summary>
        public TViewModel ViewModel { get; private set; }

        /// <summary>
        /// Invoked with a bool and the same view model instance when the view exits.
        /// </summary>
        public Action<bool, TViewModel> Callback { get; private set; }

        /// <summary>
        /// Displays a view model with its associated view
        /// </summary>
        /// <param name="vm">The view model to display</param>
        /// <param name="callback">Callback to call when the view exits</param>
        public ModalMessage(TViewModel vm, Action<bool, TViewModel> callback)
        {
            ViewModel = vm;
            Callback = callback;
        }
    }
}
