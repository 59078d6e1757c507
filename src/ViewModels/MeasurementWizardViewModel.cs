/*
 * Drives the measurement wizard: it holds an ordered, read-only list of page view models, the
 * current page and Back, Next and Cancel commands whose availability depends on the page index and
 * the shared record's status. The constructor records any device errors, builds one
 * MeasurementRecord filled with company and instrument details, and hands that same record, the
 * provider and the dialog service to every page, so a status change made by a page governs
 * navigation here. A MeasurementCompleteMessage from the run page triggers a recheck of Back
 * visibility. Closing through Cancel disconnects the provider, broadcasts a closing message,
 * re-enables pumps when a result exists and then invokes the RequestClose callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

using GalaSoft.MvvmLight.Messaging;

using RALRITEC.Commands;
using RALRITEC.Models;
using RALRITEC.Services;

namespace RALRITEC.ViewModels
{
    public class MeasurementWizardViewModel : ViewModelBase
    {
        #region Fields

        RelayCommand _moveNextCommand;
        RelayCommand _movePreviousCommand;
        RelayCommand _cancelCommand;
        /// <summary>
        /// Always one of the entries in _pages after construction; CurrentPageIndex depends on that
        /// to find its position.
        /// </summary>
        MeasurementViewModelBase _currentPage;
        ReadOnlyCollection<MeasurementViewModelBase> _pages;
        IMeasurementDataSource _provider;
        MeasurementRecord _measurementRecord;
        IDialogService _dialogService;
        #endregion // Fields

        #region Constructor

        public MeasurementWizardViewModel(MeasurementMode mode, IMeasurementDataSource provider, IDialogService dlgService)
        {
            _provider = provider;
            _dialogService = dlgService;

            // When no device is found, errors are not checked and ErrorsDetected is left unset.
            if (_provider.DeviceFound)
            {
                // Errors are checked only when a device was found. A nonzero error word, or any
                // status bit within NotReadyOrCalibration, fills ErrorsDetected with the provider's
                // last error text.
                if ((_provider.DeviceErrors != 0) || (_provider.DeviceStatus & InstrumentStates.NotReadyOrCalibration) > 0)
                {
                    ErrorsDetected = provider.GetLastError();
                }
            }

            // Must be created and filled before CreatePages, because every page receives this same
            // instance.
            _measurementRecord = new MeasurementRecord(mode, IsConformanceMode);
            InitializeMeasurementRecord(_measurementRecord, _provider);

            // Back visibility depends on the record's status, which the run page changes without
            // going through this class, so the completion message triggers a fresh notification.
            Messenger.Default.Register<MeasurementCompleteMessage>(this, (msg) => this.OnPropertyChanged("MovePreviousVisible"));

            // Generate the wizard pages.
            CreatePages(_measurementRecord, _provider, _dialogService);

            // Start on the first page.
            CurrentPage = Pages[0];
        }

        #endregion // Constructor

        #region Page Management

        /// <summary>
        /// Returns a read-only list of pages (view-models) to display in our wizard.
        /// </summary>
        public ReadOnlyCollection<MeasurementViewModelBase> Pages
        {
            get { return _pages; }
        }

        /// <summary>
        /// Indicates whether the wizard is on the last page.
        /// </summary>
        public bool IsOnLastPage
        {
            get { return CurrentPageIndex == Pages.Count - 1; }
        }

        public MeasurementViewModelBase CurrentPage
        {
            get { return _currentPage; }
            private set
            {
                // Setting the same page again does nothing, so no flags flip and no notifications
                // are raised.
                if (value == _currentPage)
                {
                    return;
                }

                if (_currentPage != null)
                {
                    // Clearing the old page before setting the new one keeps exactly one page
                    // marked current.
                    _currentPage.IsCurrentPage = false;
                }

                _currentPage = value;

                if (_currentPage != null)
                {
                    _currentPage.IsCurrentPage = true;
                }

                // All four properties derive from the current page, so each is notified on every
                // change.
                OnPropertyChanged("CurrentPage");
                OnPropertyChanged("IsOnLastPage");
                OnPropertyChanged("MoveNextVisible");
                OnPropertyChanged("MovePreviousVisible");
            }
        }

        /// <summary>
        /// Gets whether the Back button is visible.
        /// </summary>
        public bool MovePreviousVisible
        {
            get
            {
                // In an official run Back shows only on a later page and only while the record is
                // Ready or Undefined, so it disappears once the run starts and stays hidden after
                // completion; a general run has one page, so Back never shows.
                if (_measurementRecord.IsOfficial)
                {
                    return (0 < CurrentPageIndex)
                        && ((_measurementRecord.MeasurementStatus == MeasurementStatus.Ready) || (_measurementRecord.MeasurementStatus == MeasurementStatus.Undefined));
                }
                else
                {
                    return 0 < CurrentPageIndex;
                }
            }
        }

        /// <summary>
        /// Gets whether the Next button is visible.
        /// </summary>
        public bool MoveNextVisible
        {
            get { return CurrentPageIndex < Pages.Count - 1; }
        }

        #endregion // Page Management

        #region Commands

        public ICommand MovePreviousCommand
        {
            get
            {
                // The command is created on first access and then reused.
                if (_movePreviousCommand == null)
                    _movePreviousCommand = new RelayCommand(() => this.MoveToPreviousPage(), () => this.CanMoveToPreviousPage);

                return _movePreviousCommand;
            }
        }

        bool CanMoveToPreviousPage
        {
            get
            {
                if ((0 < CurrentPageIndex))
                {
                    if (_measurementRecord.IsOfficial)
                    {
                        // Mirrors MovePreviousVisible for official runs; for other modes only
                        // InProgress blocks going back.
                        return (_measurementRecord.MeasurementStatus == MeasurementStatus.Ready) || (_measurementRecord.MeasurementStatus == MeasurementStatus.Undefined);
                    }
                    else
                    {
                        return _measurementRecord.MeasurementStatus != MeasurementStatus.InProgress;
                    }
                }
                return false;
            }
        }

        void MoveToPreviousPage()
        {
            if (CanMoveToPreviousPage)
            {
                CurrentPage = Pages[CurrentPageIndex - 1];
            }
        }

        public ICommand MoveNextCommand
        {
            get
            {
                if (_moveNextCommand == null)
                    _moveNextCommand = new RelayCommand(() => this.MoveToNextPage(), () => this.CanMoveToNextPage);

                return _moveNextCommand;
            }
        }

        bool CanMoveToNextPage
        {
            get
            {
                // Asks WPF to re-evaluate every command's CanExecute each time this is read, so
                // button states follow page changes; the page's IsValid decides the result.
                CommandManager.InvalidateRequerySuggested();
                return (CurrentPage != null) && CurrentPage.IsValid();
            }
        }

        void MoveToNextPage()
        {
            if (CanMoveToNextPage)
            {
                // On the last page Next does nothing even if the page is valid.
                if (CurrentPageIndex < Pages.Count - 1)
                {
                    CurrentPage = Pages[CurrentPageIndex + 1];
                }
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new RelayCommand(() => this.CancelMeasurement(), () => this.CanCancel);

                return _cancelCommand;
            }
        }

        void CancelMeasurement()
        {
            // Close the window.
            OnRequestClose();
        }

        bool CanCancel
        {
            get
            {
                // Cancel is possible in any of these four statuses; InProgress, and any other
                // status, disables it so a running measurement cannot be closed.
                return (_measurementRecord.MeasurementStatus == MeasurementStatus.Undefined)
                || (_measurementRecord.MeasurementStatus == MeasurementStatus.Ready)
                || (_measurementRecord.MeasurementStatus == MeasurementStatus.Complete)
                || (_measurementRecord.MeasurementStatus == MeasurementStatus.Errors);
            }
        }

        #endregion // Commands

        #region RequestClose [event]

        /// <summary>
        /// Raised when this wizard should be closed.
        /// </summary>
        public Action RequestClose { get; set; }

        #endregion // RequestClose [event]

        void CreatePages(MeasurementRecord mr, IMeasurementDataSource provider, IDialogService dlgService)
        {
            List<MeasurementViewModelBase> allPages = new List<MeasurementViewModelBase>();

            // Official runs get setup, ready and run pages in that order; other modes get a single
            // general run page, so Next and Back never show.
            if (mr.IsOfficial)
            {
                // Add the wizard pages here as they are developed.
                allPages.Add(new MeasurementSetupViewModel(mr, provider, dlgService));
                allPages.Add(new MeasurementReadyViewModel(mr, provider, dlgService));
                allPages.Add(new MeasurementRunViewModel(mr, provider, dlgService));
            }
            else
            {
                allPages.Add(new GeneralRunViewModel(mr, provider, dlgService));
            }

            _pages = new ReadOnlyCollection<MeasurementViewModelBase>(allPages);
        }

        #region Private Helpers

        int CurrentPageIndex
        {
            get
            {
                if (CurrentPage == null)
                {
                    return -1;
                }
                // Uses the collection's equality lookup, so the index is that of the first page
                // matching CurrentPage.
                return Pages.IndexOf(CurrentPage);
            }
        }

        void OnRequestClose()
        {
            // With no RequestClose callback set, nothing happens: the provider stays connected and
            // no message is sent.
            if (RequestClose != null)
            {
                _provider.Disconnect();
                MeasurementWindowClosing msg = new MeasurementWindowClosing();
                Messenger.Default.Send<MeasurementWindowClosing>(msg);

                // if a measurement result exists, re-enable the pumps
                if (_provider != null)
                {
                    // Pumps are re-enabled only when the shared record has a result.
                    if (_measurementRecord.Result != null)
                    {
                        _provider.EnablePumps(true);
                    }
                }
                RequestClose();
            }
        }

        #endregion // Private Helpers

        private void InitializeMeasurementRecord(MeasurementRecord mr, IMeasurementDataSource provider)
        {
            // Fills the company properties copied below; it has to run first or the record gets
            // unset values.
            ReadCompanyInfoSettings();

            // Copy all these over to the measurement record.
            mr.CompanyName = CompanyName;
            mr.Contact = CompanyContact;
            mr.Address = CompanyAddress;

            if (!string.IsNullOrEmpty(CompanyAddress2))
            {
                // The second address line is appended after a newline only when present, so an
                // empty one adds no blank line.
                mr.Address += string.Format("\n{0}", CompanyAddress2);
            }

            mr.Model = provider.Model;
            mr.Serial = provider.Serial;
            mr.FirmwareVersion = provider.FirmwareVersion;
            // Every record created by the wizard carries the same applicationKey.
            mr.ApplicationKey = ViewModelBase.applicationKey;
        }
    }
}
