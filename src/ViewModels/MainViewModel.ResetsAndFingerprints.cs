/*
 * Handles deleting checked relying-party entries, the pocket-key and OTP factory resets, and
 * listing, enrolling, renaming and deleting fingerprints on the selected device. Commands mostly
 * change CurrentPage or call ToLastPage and ToTargetPage, while device work runs inside RunTask
 * and RunDevice against CurrentDevicePath. RpList and FpList are shared with background tasks, so
 * every read or change of them goes through _rpListLock or _fpListLock. Fingerprint work needs a
 * non-empty token and a shared secret from _authenToken. Several fingerprint visibility getters
 * have side effects: reading them while their page is selected clears and reloads the list or
 * starts enrollment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using FidoKeyManager.Components;
using FidoKeyManager.Models;
using FidoKeyManager.Properties;
using FidoKeyManager.Fido;
using Windows.Win32.Foundation;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel : BaseClassPropertyChanged
    {
        public bool KeySlotDeleteVisibility
        {
            get
            {
                return SelectedKeySlotNavItem?.Page == NavItem.Pages.KeySlotDelete;
            }
        }

        /// <summary>
        /// Opens the delete confirmation page, and is enabled only while at least one relying party
        /// is checked; the check takes _rpListLock because background deletion removes items from
        /// the same list.
        /// </summary>
        public RelayCommand<object>? CredMgmtDeleteButtonCommand => _credMgmtDeleteButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                CurrentPage = NavItem.Pages.KeySlotDelete;
            },
            _ =>
            {
                lock (_rpListLock)
                {
                    return RpList.Any(p => p.IsChecked);
                }
            }
        );

        /// <summary>
        /// Navigates first and then deletes in the background: the user confirms with one touch,
        /// and each checked relying party is deleted on the device and removed from RpList. The
        /// error passed to RunDevice comes from the selection step only; a failed item deletion
        /// stops the loop without changing it.
        /// </summary>
        void CredMgmtDeleteSaveHandler(object? param)
        {
            ToTargetPage();

            RunTask(() =>
            {
                Busy = true;
                RunDevice(() =>
                {
                    // The prompt is set before the selection call so the user knows a touch is
                    // expected while that call waits.
                    SetTouchPrompt(TouchPrompt.TouchOnce);
                    WIN32_ERROR err;
                    // Fido2Pre devices are asked to confirm with a different selection call than
                    // other devices.
                    if (_ctap2.Fido2Pre)
                    {
                        err = _ctap2.AuthenticatorSelectDevice();
                    }
                    else
                    {
                        err = _ctap2.AuthenticatorSelection();
                    }
                    if (err == WIN32_ERROR.NO_ERROR)
                    {
                        // Walking from the end means RemoveAt(i) only shifts items already
                        // visited, so no checked entry is skipped.
                        for (int i = RpList.Count - 1; i >= 0; i--)
                        {
                            if (RpList[i].IsChecked)
                            {
                                // The first failed deletion ends the loop, so that item and any
                                // checked items before it stay in the list.
                                if (DeleteRpItem(RpList[i]) != WIN32_ERROR.NO_ERROR)
                                {
                                    break;
                                }
                                lock (_rpListLock)
                                {
                                    RpList.RemoveAt(i);
                                }
                            }
                        }
                    }
                    return err;
                }, CurrentDevicePath);
                Busy = false;
                lock (_rpListLock)
                {
                    // Select-all is recomputed from what remains; an empty list gives false rather
                    // than the true that All would return.
                    SelectAllRpItems = RpList.Count > 0 && RpList.All(x => x.IsChecked);
                }
            });
        }

        /// <summary>
        /// Runs the deletion handler, and is enabled under the same rule as the delete button: at
        /// least one checked relying party.
        /// </summary>
        public RelayCommand<object>? CredMgmtDeleteSaveButtonCommand => _credMgmtDeleteSaveButtonCommand ??= new RelayCommand<object>(
            CredMgmtDeleteSaveHandler,
            _ =>
            {
                lock (_rpListLock)
                {
                    return RpList.Any(p => p.IsChecked);
                }
            }
        );

        public RelayCommand<object>? CredMgmtDeleteCancelButtonCommand => _credMgmtDeleteCancelButtonCommand ??= new RelayCommand<object>(
            param =>
            {
                ToLastPage();
            }
         );

        /// <summary>
        /// Each assignment recomputes _otpPinInputDone, so the field tracks whether exactly 32
        /// characters have been entered.
        /// </summary>
        public string AuthOtpAdminKey
        {
            get { return _authOtpAdminKey; }
            set
            {
                _authOtpAdminKey = value;
                _otpPinInputDone = CheckOtpAdminKeyInputDone();
                OnPropertyChanged();
            }
        }

        void ClearOtpAdminKey()
        {
            AuthOtpAdminKey = "";
        }

        bool CheckOtpAdminKeyInputDone()
        {
            // Counts characters only; whether they are hex is enforced by ValidateOtpKeyValue as
            // the user types.
            return AuthOtpAdminKey.Length == 32;
        }

        /// <summary>
        /// Corrects one typed value of the OTP admin key in place and returns false when it changed
        /// anything, so the caller can write the corrected text back. A value that is too long, not
        /// hex, or has leading or trailing whitespace loses its last character; otherwise lowercase
        /// is converted to uppercase. For example, 33 hex characters are cut to 32, and "ab"
        /// becomes "AB"; both return false.
        /// </summary>
        public static bool ValidateOtpKeyValue(ref string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                if (key.Length != key.Trim().Length || !Utils.IsHex(key) || key.Length > 32)
                {
                    // Only the last character is removed, on the premise that each call follows a
                    // single keystroke at the end of the text.
                    key = key[..^1];
                    return false;
                }
            }
            // This step is reached only when the checks above passed, so an invalid value is
            // shortened but not uppercased in the same call.
            string upperKey = key.ToUpper();
            if (upperKey != key)
            {
                key = upperKey;
                return false;
            }
            return true;
        }

        public RelayCommand<object>? FactoryResetBackButtonCommand => _factoryResetBackButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                ToLastPage();
            }
        );

        /// <summary>
        /// Asks for confirmation before the pocket-key reset; on OK it moves to the target page and
        /// records the current device path for reinsertion, on Cancel it returns to the previous
        /// page.
        /// </summary>
        public RelayCommand<object>? PocketKeyResetResetButtonCommand => _pocketKeyResetResetButtonCommand ??= new RelayCommand<object>(
            param =>
            {
                MessageBox(
                    Resources.FactoryReset,
                    Resources.AllDataAndCredentialsOnThisKeyWillBeCleared, //All data and credentials on this key will be cleared.
                    Resources.OK,
                    Resources.Cancel,
                    false,
                    result: false,
                    callback: result =>
                    {
                        if (result)
                        {
                            ToTargetPage();
                            SetReinsertDevicePath(CurrentDevicePath);
                        }
                        else
                        {
                            ToLastPage();
                        }
                    });
            }
        );

        public RelayCommand<object>? PocketKeyResetCancelButtonCommand => _pocketKeyResetCancelButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                ToLastPage();
            }
        );

        /// <summary>
        /// Sends the OTP factory-default reset with the given admin key bytes to the current device
        /// inside RunDevice.
        /// </summary>
        WIN32_ERROR OtpResetFactoryDefault(byte[] key)
        {
            return RunDevice(() =>
            {
                return _ctap2.RalnonoOtpResetFactoryDefault(key);
            }, CurrentDevicePath);
        }

        /// <summary>
        /// Runs the OTP reset in the background with the entered key converted from hex; success
        /// shows a message and moves to the target page, failure shows a message and leaves the
        /// user on the reset page so the key can be changed.
        /// </summary>
        public RelayCommand<object>? OtpResetResetButtonCommand => _otpResetResetButtonCommand ??= new RelayCommand<object>(
            param =>
            {
                RunTask(() =>
                {
                    WIN32_ERROR err = OtpResetFactoryDefault(Utils.HexToBytes(AuthOtpAdminKey));
                    if (err == WIN32_ERROR.NO_ERROR)
                    {
                        MessageBox(
                            Resources.OTPReset,
                            Resources.OTPResetIsSuccessful,
                            Resources.OK,
                            null
                        );
                        ToTargetPage();
                    }
                    else
                    {
                        MessageBox(
                            Resources.OTPReset,
                            Resources.OTPResetIsFailed,
                            Resources.OK,
                            null,
                            showIcon: false
                        );
                    }
                });
            },
            param =>
            {
                // The button is enabled only once 32 characters are entered.
                return CheckOtpAdminKeyInputDone();
            }
        );

        public RelayCommand<object>? OtpResetCancelButtonCommand => _otpResetCancelButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                ToLastPage();
            }
        );

        /// <summary>
        /// Re-raises the hint property so its text is rebuilt from the current resources.
        /// </summary>
        void UpdateResourcesFingerprintPage()
        {
            OnPropertyChanged(nameof(TemplateFriendlyNameLengthHint));
        }

        /// <summary>
        /// Enrollment is aborted before the result task is disposed, so the capture loop stops
        /// before the task it uses is torn down.
        /// </summary>
        void DeinitFingerprint()
        {
            AbortFpEnrollment();
            _enrollmentResultTask.Dispose();
        }

        /// <summary>
        /// Reads the sensor limits into fields used elsewhere: the sample count drives
        /// FingerprintEnrollmentProgress and the name limit drives
        /// ValidateTemplateFriendlyNameValue and the length hint. Resetting _remainingFpSamples to
        /// the maximum makes progress read 0%.
        /// </summary>
        WIN32_ERROR GetFingerprintSensorInfo(byte[] token, SharedSecret sharedSecret)
        {
            WIN32_ERROR err = _ctap2.BioEnrollmentGetFingerprintSensorInfo(out FingerprintSensorInfo sensorInfo);
            if (err == WIN32_ERROR.NO_ERROR)
            {
                _maxCaptureSamplesRequiredForEnroll = sensorInfo.maxCaptureSamplesRequiredForEnroll;
                _maxTemplateFriendlyName = sensorInfo.maxTemplateFriendlyName;
                _remainingFpSamples = _maxCaptureSamplesRequiredForEnroll;
                OnPropertyChanged(nameof(TemplateFriendlyNameLengthHint));
            }
            return err;
        }

        /// <summary>
        /// Loads the fingerprint list from the device, run as a background task from
        /// FingerprintMainVisibility. Without a token or shared secret it skips the device and only
        /// clears the loading and busy flags, so the list stays empty.
        /// </summary>
        void EnumerateFps()
        {
            Busy = true;
            byte[] token = _authenToken.GetToken();
            SharedSecret sharedSecret = _authenToken.GetSharedSecret();
            if (token.Length != 0 && sharedSecret != null)
            {
                RunDevice(() =>
                {
                    bool getCountNotSupported = true;
                    // The out parameters write the count fields directly; if the call fails they
                    // are overwritten below from the enumerated list.
                    WIN32_ERROR err = _ctap2.BioEnrollmentGetCount(out _existingFingerprintsCount, out _maxPossibleFingerprintsCount);
                    if (err == WIN32_ERROR.NO_ERROR)
                    {
                        getCountNotSupported = false;
                    }
                    GetFingerprintSensorInfo(token, sharedSecret);
                    err = _ctap2.BioEnrollmentEnumerateEnrollments(token, sharedSecret, out List<TemplateInfo> templateInfoList);
                    // When the count query fails, the maximum is set equal to the number found,
                    // e.g. 3 enrolled gives "3/3", which also disables the add button because
                    // FpList.Count is not below the maximum.
                    if (getCountNotSupported)
                    {
                        _existingFingerprintsCount = (uint)templateInfoList.Count;
                        _maxPossibleFingerprintsCount = _existingFingerprintsCount;
                    }
                    // Items are added under _fpListLock because the list is synchronized with the
                    // UI through that lock in BindFpList.
                    lock (_fpListLock)
                    {
                        foreach (var templateInfo in templateInfoList)
                        {
                            FpList.Add(new FpItem(templateInfo));
                        }
                    }
                    return err;
                }, CurrentDevicePath);
            }
            LoadingFpList = false;
            // Clearing the flag here means the list is not reloaded on later visits to the main
            // page until something sets it again.
            _needUpdateFpList = false;
            Busy = false;
        }

        /// <summary>
        /// Shows feedback for the last captured sample: a good sample shows Good for 200 ms and a
        /// timeout-type status goes straight to Processing. Any other status shows Bad for 200 ms.
        /// Each path ends in Processing, ready for the next sample.
        /// </summary>
        void ShowEnrollmentResult()
        {
            _enrollmentResultTask.Start(TimeSpan.Zero, async () =>
            {
                switch (_enrollmentResponse.lastEnrollSampleStatus)
                {
                    case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_FP_GOOD:
                        {
                            FpResult = FingerprintEnrollmentResult.Good;
                            await Task.Delay(TimeSpan.FromMilliseconds(200));
                            FpResult = FingerprintEnrollmentResult.Processing;
                        }
                        break;

                    case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_NO_USER_ACTIVITY:
                    case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_VENDOR_CANT_BUILD:
                        {
                            FpResult = FingerprintEnrollmentResult.Processing;
                        }
                        break;

                    default:
                        {
                            FpResult = FingerprintEnrollmentResult.Bad;
                            await Task.Delay(TimeSpan.FromMilliseconds(200));
                            FpResult = FingerprintEnrollmentResult.Processing;
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Maps the last sample status to the error that controls the capture loop: an existing
        /// fingerprint gives ERROR_ALREADY_EXISTS, no user activity or a vendor build failure gives
        /// ERROR_TIMEOUT, and every other status, including a poor sample, gives NO_ERROR so
        /// capture continues.
        /// </summary>
        WIN32_ERROR GetEnrollFpErrorCode()
        {
            switch (_enrollmentResponse.lastEnrollSampleStatus)
            {
                case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_FP_EXISTS:
                    {
                        return WIN32_ERROR.ERROR_ALREADY_EXISTS;
                    }
                case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_NO_USER_ACTIVITY:
                case LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_VENDOR_CANT_BUILD:
                    {
                        return WIN32_ERROR.ERROR_TIMEOUT;
                    }
                default:
                    {
                        return WIN32_ERROR.NO_ERROR;
                    }
            }
        }

        /// <summary>
        /// Starts an enrollment and stores the device response in _enrollmentResponse for the
        /// capture loop, the feedback display and OnEnrollmentError. Without a token or shared
        /// secret it returns ERROR_ACCESS_DENIED before contacting the device.
        /// </summary>
        WIN32_ERROR EnrollFpBegin()
        {
            WIN32_ERROR err;
            byte[] token = _authenToken.GetToken();
            SharedSecret sharedSecret = _authenToken.GetSharedSecret();
            if (token.Length == 0 || sharedSecret == null)
            {
                return WIN32_ERROR.ERROR_ACCESS_DENIED;
            }
            err = _ctap2.BioEnrollmentEnrollBegin(token, sharedSecret, _enrollmentTimeout, out _enrollmentResponse);
            if (err == WIN32_ERROR.NO_ERROR)
            {
                // A successful device call can still end enrollment, since the sample status is
                // turned into an error here.
                err = GetEnrollFpErrorCode();
                _remainingFpSamples = _enrollmentResponse.remainingSamples;
                ShowEnrollmentResult();
                OnPropertyChanged(nameof(FingerprintEnrollmentProgress));
            }
            return err;
        }

        /// <summary>
        /// Captures one more sample, updating _enrollmentResponse in place through ref, with the
        /// same access check and status mapping as EnrollFpBegin.
        /// </summary>
        WIN32_ERROR EnrollFpCaptureNextSample()
        {
            WIN32_ERROR err;
            byte[] token = _authenToken.GetToken();
            SharedSecret sharedSecret = _authenToken.GetSharedSecret();
            if (token.Length == 0 || sharedSecret == null)
            {
                return WIN32_ERROR.ERROR_ACCESS_DENIED;
            }
            err = _ctap2.BioEnrollmentEnrollCaptureNextSample(token, sharedSecret, _enrollmentTimeout, ref _enrollmentResponse);
            if (err == WIN32_ERROR.NO_ERROR)
            {
                err = GetEnrollFpErrorCode();
                _remainingFpSamples = _enrollmentResponse.remainingSamples;
                ShowEnrollmentResult();
                OnPropertyChanged(nameof(FingerprintEnrollmentProgress));
            }
            return err;
        }

        /// <summary>
        /// Runs a whole enrollment in the background: begin, then capture while samples remain, no
        /// error occurs and no abort was requested. A timeout sends the target page to Home, and
        /// the error message is shown only when the user did not abort. A full enrollment marks the
        /// list for reload, waits 300 ms so the final progress is visible, and then navigates.
        /// </summary>
        void StartFpEnrollment()
        {
            RunTask(async () =>
            {
                // The flag is cleared first because a previous enrollment may have left it set,
                // which would stop this loop at once and disable the cancel button.
                _enrollmentAborted = false;
                WIN32_ERROR err = RunDevice(() =>
                {
                    WIN32_ERROR err = EnrollFpBegin();
                    if (err == WIN32_ERROR.NO_ERROR)
                    {
                        FingerprintEnrollmentStarted = true;
                        // Example: with 4 required samples, begin reports 3 remaining, and three
                        // more captures bring it to 0, ending the loop without error.
                        while (_remainingFpSamples > 0 && err == WIN32_ERROR.NO_ERROR && !_enrollmentAborted)
                        {
                            err = EnrollFpCaptureNextSample();
                        }
                    }
                    return err;
                }, CurrentDevicePath);
                // An abort that returns no error while samples remain matches neither branch, so
                // no message or navigation happens here; the cancel command has already gone back.
                if (err != WIN32_ERROR.NO_ERROR)
                {
                    if (err == WIN32_ERROR.ERROR_TIMEOUT)
                    {
                        SetTargetPage(NavItem.Pages.Home);
                    }
                    if (!_enrollmentAborted)
                    {
                        OnEnrollmentError();
                    }
                }
                else if (_remainingFpSamples == 0)
                {
                    _needUpdateFpList = true;
                    await Task.Delay(TimeSpan.FromMilliseconds(300));
                    ToTargetPage();
                }
                // Cleared on every path, including errors and aborts.
                FingerprintEnrollmentStarted = false;
            });
        }

        /// <summary>
        /// Navigates to the target page and shows a message chosen from the last sample status: a
        /// duplicate fingerprint gets its own text, and any other failure gets a general one.
        /// </summary>
        void OnEnrollmentError()
        {
            string message;
            if (_enrollmentResponse.lastEnrollSampleStatus == LastEnrollSampleStatus.CTAP2_ENROLL_FEEDBACK_FP_EXISTS)
            {
                message = Resources.TheFingerprintAlreadyExists;
            }
            else
            {
                message = Resources.FingerprintEnrollmentFailure;
            }
            ToTargetPage();
            MessageBox(
                Resources.Fingerprint,
                message,
                null,
                null,
                showIcon: false
            );
        }

        /// <summary>
        /// A USB device is cancelled with the generic cancel command. Other device types use the
        /// bio-enrollment cancel.
        /// </summary>
        void AbortFpEnrollment()
        {
            // The guard makes repeated calls do nothing, so the device gets one cancel per
            // enrollment. Setting the flag also stops the capture loop and disables the add-cancel
            // button.
            if (_enrollmentAborted)
            {
                return;
            }
            _enrollmentAborted = true;
            if (SelectedDevice.DevicePath.GetDeviceType() == Utils.Type.Usb)
            {
                _ctap2.SendCmdCancel();
            }
            else
            {
                _ctap2.BioEnrollmentCancelCurrentEnrollment();
            }
        }

        /// <summary>
        /// Removes one fingerprint template on the device by its id and name; without a token or
        /// shared secret it returns ERROR_ACCESS_DENIED and sends nothing.
        /// </summary>
        WIN32_ERROR DeleteFpItem(FpItem fpItem)
        {
            byte[] token = _authenToken.GetToken();
            SharedSecret sharedSecret = _authenToken.GetSharedSecret();
            if (token.Length == 0 || sharedSecret == null)
            {
                return WIN32_ERROR.ERROR_ACCESS_DENIED;
            }
            TemplateInfo templateInfo = new()
            {
                templateId = fpItem.TemplateId,
                templateFriendlyName = fpItem.TemplateFriendlyName
            };
            return _ctap2.BioEnrollmentRemoveEnrollment(token, sharedSecret, templateInfo);
        }

        /// <summary>
        /// Keeps page state in step with the fingerprint list: adds and removes refresh select-all,
        /// the enabled and empty-list properties, and the add button's enabled state, since its
        /// limit depends on the count. It also wires each item's PropertyChanged so checking an
        /// item is noticed.
        /// </summary>
        private void FpList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                    UpdateSelectAllFpItems();
                    OnPropertyChanged(nameof(IsSelectAllFpsEnabled));
                    OnPropertyChanged(nameof(PromptNoFpRecordVisibility));
                    FingerprintAddButtonCommand?.NotifyCanExecuteChanged();
                    break;
            }

            if (e.NewItems != null)
            {
                foreach (FpItem fpItem in e.NewItems)
                {
                    fpItem.PropertyChanged += FpItems_PropertyChanged!;
                }
            }

            if (e.OldItems != null)
            {
                foreach (FpItem fpItem in e.OldItems)
                {
                    fpItem.PropertyChanged -= FpItems_PropertyChanged!;
                }
            }
        }

        /// <summary>
        /// Only IsChecked changes matter; they are passed on so the select-all box can follow the
        /// items.
        /// </summary>
        private void FpItems_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FpItem.IsChecked))
            {
                FpItem fpItem = (FpItem)sender;
                OnFpItemCheckedChanged(fpItem);
            }
        }

        /// <summary>
        /// Only clears select-all, never sets it: after a change the box stays checked only if the
        /// list is non-empty and every item is checked, e.g. adding an unchecked item clears it.
        /// </summary>
        void UpdateSelectAllFpItems()
        {
            if (_selectAllFpItems)
            {
                _selectAllFpItems = FpList.Count > 0 && !FpList.Any(x => !x.IsChecked);
                OnPropertyChanged(nameof(SelectAllFpItems));
            }
        }

        /// <summary>
        /// Keeps select-all matching the items: unchecking any item while it is set clears it, and
        /// checking the last unchecked item sets it. Writing the field directly avoids the setter,
        /// which would push the value back onto every item.
        /// </summary>
        void OnFpItemCheckedChanged(FpItem item)
        {
            if (SelectAllFpItems)
            {
                if (!item.IsChecked)
                {
                    _selectAllFpItems = false;
                    OnPropertyChanged(nameof(SelectAllFpItems));
                }
            }
            else
            {
                lock (_fpListLock)
                {
                    if (FpList.All(x => x.IsChecked))
                    {
                        _selectAllFpItems = true;
                        OnPropertyChanged(nameof(SelectAllFpItems));
                    }
                }
            }
        }

        /// <summary>
        /// Lets WPF read and change FpList from background tasks by sharing _fpListLock, and
        /// subscribes to list changes; both must be done before the background loading adds items.
        /// </summary>
        void BindFpList()
        {
            BindingOperations.EnableCollectionSynchronization(FpList, _fpListLock);
            FpList.CollectionChanged += FpList_CollectionChanged!;
        }

        public FpItem? SelectedFpItem
        {
            get
            {
                return _selectedFpItem;
            }
            set
            {
                _selectedFpItem = value;
                // Copies the item's name into the editable field so the edit page starts from the
                // current name; no selection gives an empty string.
                TemplateFriendlyName = SelectedFpItem?.TemplateFriendlyName ?? "";
                OnPropertyChanged();
            }
        }

        public static string FingerprintImage
        {
            get
            {
                return "Fingerprint";
            }
        }

        public FingerprintEnrollmentResult FpResult
        {
            get
            {
                return _fpResult;
            }
            set
            {
                _fpResult = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows existing over maximum, e.g. "2/5", and stays blank while the list is loading so
        /// stale counts are not shown.
        /// </summary>
        public string FingerprintCountInfo
        {
            get
            {
                if (LoadingFpList)
                    return "";
                else
                    return $"{_existingFingerprintsCount}/{_maxPossibleFingerprintsCount}";
            }
        }

        public bool LoadingFpList
        {
            get
            {
                return _loadingFpList;
            }
            // Notifies the count text and the empty-list prompt because both depend on the loading
            // state.
            set
            {
                _loadingFpList = value;
                OnPropertyChanged(nameof(FingerprintCountInfo));
                OnPropertyChanged(nameof(PromptNoFpRecordVisibility));
            }
        }

        public string TemplateFriendlyName
        {
            get
            {
                return _templateFriendlyName;
            }
            set
            {
                _templateFriendlyName = value;
                OnPropertyChanged();
            }
        }

        public bool SelectAllFpItems
        {
            get
            {
                return _selectAllFpItems;
            }
            // The field is set before the loop, so each item's IsChecked callback sees the new
            // value and does not flip it back. Items are changed only on the main fingerprint
            // page, and the setter itself raises no change notification.
            set
            {
                if (value != _selectAllFpItems)
                {
                    _selectAllFpItems = value;
                    if (CurrentPage == NavItem.Pages.FingerprintMain)
                    {
                        lock (_fpListLock)
                        {
                            for (int i = 0; i < FpList.Count; i++)
                            {
                                FpList[i].IsChecked = value;
                            }
                        }
                    }
                }
            }
        }

        public bool IsSelectAllFpsEnabled
        {
            get
            {
                return FpList.Count > 0;
            }
        }

        public bool PromptNoFpRecordVisibility
        {
            get
            {
                // The empty-list prompt stays hidden during loading, so it does not flash before
                // enumeration finishes.
                return !LoadingFpList && FpList.Count == 0;
            }
        }

        /// <summary>
        /// Reading this while the authentication page is selected resets select-all, refreshes PIN
        /// states and sets _needUpdateFpList, so the list is reloaded once the user reaches the
        /// main page.
        /// </summary>
        public bool FingerprintAuthVisibility
        {
            get
            {
                bool visible = SelectedFingerprintNavItem?.Page == NavItem.Pages.AuthPocketKeyPin;
                if (visible)
                {
                    _selectAllFpItems = false;
                    UpdatePinStates();
                    OnPropertyChanged(nameof(SelectAllFpItems));
                    OnPropertyChanged(nameof(IsSelectAllFpsEnabled));
                    _needUpdateFpList = true;
                }
                return visible;
            }
        }

        /// <summary>
        /// Reading this while the main page is selected clears the selection and, if a reload is
        /// pending, empties the list and starts EnumerateFps in the background. On other pages it
        /// only refreshes the select-all enabled state.
        /// </summary>
        public bool FingerprintMainVisibility
        {
            get
            {
                bool visible = SelectedFingerprintNavItem?.Page == NavItem.Pages.FingerprintMain;
                if (visible)
                {
                    SelectedFpItem = null;
                    if (_needUpdateFpList)
                    {
                        LoadingFpList = true;
                        lock (_fpListLock)
                        {
                            FpList.Clear();
                        }
                        // Both set to 1 so progress reads 0% rather than dividing by zero before
                        // the sensor info is read.
                        _maxCaptureSamplesRequiredForEnroll = 1;
                        _remainingFpSamples = 1;
                        RunTask(EnumerateFps);
                    }
                }
                else
                {
                    OnPropertyChanged(nameof(IsSelectAllFpsEnabled));
                }
                return visible;
            }
        }

        /// <summary>
        /// Reading this while the add page is selected starts enrollment; on other pages it
        /// restores the remaining count to the maximum so progress reads 0% for the next
        /// enrollment.
        /// </summary>
        public bool FingerprintAddVisibility
        {
            get
            {
                bool visible = SelectedFingerprintNavItem?.Page == NavItem.Pages.FingerprintAdd;
                if (visible)
                {
                    StartFpEnrollment();
                }
                else
                {
                    _remainingFpSamples = _maxCaptureSamplesRequiredForEnroll;
                    OnPropertyChanged(nameof(FingerprintEnrollmentProgress));
                }
                return visible;
            }
        }

        public bool FingerprintEditVisibility
        {
            get
            {
                return SelectedFingerprintNavItem?.Page == NavItem.Pages.FingerprintEdit;
            }
        }

        public bool FingerprintDeleteVisibility
        {
            get
            {
                return SelectedFingerprintNavItem?.Page == NavItem.Pages.FingerprintDelete;
            }
        }

        /// <summary>
        /// Builds the name-length hint from the resource split at '_', placing "1" and the device's
        /// maximum name length among its pieces; the resource must contain an underscore because
        /// the second piece is read.
        /// </summary>
        public string TemplateFriendlyNameLengthHint
        {
            get
            {
                string[] strs = Resources.To_Characters.Split('_');
                return Utils.JoinWords([
                    "1",
                    strs[0],
                    _maxTemplateFriendlyName.ToString(),
                    strs[1]
                ]);
            }
        }

        public bool FingerprintEnrollmentStarted
        {
            get
            {
                return _fingerprintEnrollmentStarted;
            }
            set
            {
                _fingerprintEnrollmentStarted = value;
                OnPropertyChanged();
            }
        }

        public double FingerprintEnrollmentProgress
        {
            get
            {
                // Percentage of required samples captured, e.g. 5 required with 2 remaining gives
                // (5 - 2) * 100.0 / 5 = 60.
                return (_maxCaptureSamplesRequiredForEnroll - _remainingFpSamples) * 100.0 / _maxCaptureSamplesRequiredForEnroll;
            }
        }

        /// <summary>
        /// Trims the last character when the typed name exceeds the device's maximum length and
        /// returns false so the caller writes the shortened text back; empty text is always
        /// accepted.
        /// </summary>
        public bool ValidateTemplateFriendlyNameValue(ref string text)
        {
            if (!string.IsNullOrEmpty(text) && text.Length > _maxTemplateFriendlyName)
            {
                text = text[..^1];
                return false;
            }
            return true;
        }

        public RelayCommand<object>? FingerprintAddButtonCommand => _fingerprintAddButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                CurrentPage = NavItem.Pages.FingerprintAdd;
            },
            _ =>
            {
                // Adding is allowed only while the number of fingerprints is below the device
                // maximum.
                lock (_fpListLock)
                {
                    return FpList.Count < _maxPossibleFingerprintsCount;
                }
            }
        );

        public RelayCommand<object>? FingerprintEditButtonCommand => _fingerprintEditButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                CurrentPage = NavItem.Pages.FingerprintEdit;
            },
            _ =>
            {
                return SelectedFpItem != null;
            }
        );

        public RelayCommand<object>? FingerprintDeleteButtonCommand => _fingerprintDeleteButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                CurrentPage = NavItem.Pages.FingerprintDelete;
            },
            _ =>
            {
                lock (_fpListLock)
                {
                    return FpList.Any(p => p.IsChecked);
                }
            }
        );

        /// <summary>
        /// Aborts enrollment on the device before going back; it is disabled once an abort has been
        /// requested, so a second click does nothing.
        /// </summary>
        public RelayCommand<object>? FingerprintAddCancelButtonCommand => _fingerprintAddCancelButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                AbortFpEnrollment();
                ToLastPage();
            },
            _ =>
            {
                return !_enrollmentAborted;
            }
        );

        /// <summary>
        /// Renames the selected fingerprint on the device in the background. The local item is
        /// updated only after the device accepts the name. Without a token or shared secret it
        /// fails with ERROR_ACCESS_DENIED, and without a selected item with
        /// ERROR_APP_DATA_NOT_FOUND; any failure shows a message and stays on the edit page.
        /// </summary>
        void FingerprintEditHandler(object? param)
        {
            RunTask(() =>
            {
                Busy = true;
                WIN32_ERROR err = RunDevice(() =>
                {
                    byte[] token = _authenToken.GetToken();
                    SharedSecret sharedSecret = _authenToken.GetSharedSecret();
                    if (token.Length == 0 || sharedSecret == null)
                    {
                        return WIN32_ERROR.ERROR_ACCESS_DENIED;
                    }
                    if (SelectedFpItem == null)
                    {
                        return WIN32_ERROR.ERROR_APP_DATA_NOT_FOUND;
                    }
                    TemplateInfo templateInfo = new()
                    {
                        templateId = SelectedFpItem.TemplateId,
                        templateFriendlyName = TemplateFriendlyName
                    };
                    WIN32_ERROR err = _ctap2.BioEnrollmentSetFriendlyName(token, sharedSecret, templateInfo);
                    if (err == WIN32_ERROR.NO_ERROR)
                    {
                        SelectedFpItem.TemplateFriendlyName = TemplateFriendlyName;
                    }
                    return err;
                }, CurrentDevicePath);
                // Busy is cleared before navigating or showing the message, whether the rename
                // succeeded or not.
                Busy = false;
                if (err == WIN32_ERROR.NO_ERROR)
                {
                    ToTargetPage();
                }
                else
                {
                    MessageBox(
                        Resources.RenameFingerprint,
                        Resources.RenameFingerprintFailed,
                        null,
                        null,
                        showIcon: false
                    );
                }
            });
        }

        public RelayCommand<object>? FingerprintEditSaveButtonCommand => _fingerprintEditSaveButtonCommand ??= new RelayCommand<object>(
            FingerprintEditHandler,
            _ =>
            {
                // Saving is disabled for an empty name; the upper limit is enforced while typing
                // by ValidateTemplateFriendlyNameValue.
                return TemplateFriendlyName.Length > 0;
            }
        );

        public RelayCommand<object>? FingerprintEditCancelButtonCommand => _fingerprintEditCancelButtonCommand ??= new RelayCommand<object>(
            _ =>
            {
                ToLastPage();
            }
        );
    }
}
