/*
 * Drives the OTP pages: PIN authentication and change, loading slot settings from the key,
 * refreshing codes every 30 seconds, the select-all checkbox state, and navigation for add, edit
 * and delete. OtpList is shared by the UI and background tasks. Writes and snapshots take
 * _otpListLock, which BindOtpList also registers with WPF so bound views can read the list while
 * other threads change it. Several visibility getters also act as page-entry hooks: showing the
 * main panel reloads the list when flagged and starts the code timer, and hiding it stops the
 * timer. Device calls go through RunDevice on CurrentDevicePath, mostly inside RunTask.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Windows.Win32.Foundation;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Properties;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// In authentication mode only the PIN to check must be non-empty. Otherwise the current,
        /// new and confirm fields must all be non-empty. Length and match rules are left to the
        /// Validate methods at save time.
        /// </summary>
        private bool CheckOtpPinInputDone()
        {
            if (OtpPinAuthen)
            {
                return AuthOtpPin.Length > 0;
            }
            // set PIN
            if (CurrentOtpPin.Length == 0)
            {
                return false;
            }
            if (NewOtpPin.Length == 0 ||
                ConfirmOtpPin.Length == 0)
            {
                return false;
            }
            return true;
        }

        // Update resources of OTP page
        private void UpdateResourcesOtpPage()
        {
            OnPropertyChanged(nameof(OtpPinLengthHint));
            OnPropertyChanged(nameof(OtpNameLengthHint));
        }

        // Start to get OTP passwords
        private void StartGetOtpPasswords()
        {
            // A second start would otherwise add another Tick subscription and leave the old timer
            // running.
            if (_otpPasswordTimer != null) StopGetOtpPasswords();

            // The timer ticks every 100 ms so the counter follows the wall-clock second closely.
            // OtpCounter raises notifications only when its value changes, so the display moves
            // about once per second.
            _otpPasswordTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _otpPasswordTimer.Tick += OtpPasswordTimer_Tick;
            // Setting the counter and fetching codes before the first tick means the page does not
            // wait for the timer to show values.
            OtpCounter = MapSecondToCounter(DateTime.Now.Second);
            UpdateOtpPasswords();
            _otpPasswordTimer.Start();
        }

        // Stop to get OTP passwords
        private void StopGetOtpPasswords()
        {
            if (_otpPasswordTimer == null)
                return;

            _otpPasswordTimer.Stop();
            // Unsubscribing and dropping the reference lets StartGetOtpPasswords tell from null
            // that no timer is running.
            _otpPasswordTimer.Tick -= OtpPasswordTimer_Tick;
            _otpPasswordTimer = null;
        }

        private void UpdateOtpPasswords()
        {
            // Device reads run outside the lock so UI readers of OtpList are not held up during
            // device I/O; only the copy of the list and the assignments take the lock. Each code
            // goes to the item it was read for, even if the list is cleared meanwhile.
            RunTask(() =>
            {
                List<OtpItem> items;
                lock (_otpListLock)
                {
                    // The snapshot fixes which items get codes in this round, and items added
                    // after this point wait for the next refresh.
                    items = [.. OtpList];
                }
                var passwords = new List<string>();
                for (var i = 0; i < items.Count; i++)
                {
                    var secret = GetOtpSecretCode(items[i].Slot, items[i].Setting.Type);
                    passwords.Add(secret);
                }

                lock (_otpListLock)
                {
                    for (var i = 0; i < items.Count; i++)
                    {
                        items[i].Password = passwords[i];
                    }
                }
            });
        }

        // OTP password timer tick, update OtpCounter and OtpPasswords
        private void OtpPasswordTimer_Tick(object? sender, EventArgs e)
        {
            OtpCounter = MapSecondToCounter(DateTime.Now.Second);
        }

        // Map seconds(0-59) to OtpCounter(1-30)
        private static uint MapSecondToCounter(int second)
        {
            // Counts down within each half minute: second 0 or 30 gives 30, second 45 gives 15,
            // and second 59 gives 1.
            second = (second % 30);
            return (uint)(30 - second);
        }

        // Get OTPs setting from key
        private void GetOtpsSetting()
        {
            Busy = true;

            RunDevice(() =>
            {
                var status = WIN32_ERROR.NO_ERROR;

                // Slots are numbered from 1 to MaxSlots. A slot whose read fails is skipped, so
                // OtpList holds only readable slots, in slot order.
                for (var i = 1; i <= RalnonoOtp.MaxSlots; i++)
                {
                    status = _ctap2.RalnonoOtpGetSetting(i, out var setting);

                    if (status == WIN32_ERROR.NO_ERROR)
                    {
                        lock (_otpListLock)
                        {
                            OtpList.Add(new OtpItem(i, setting));
                        }
                    }
                }

                return status;
            }, CurrentDevicePath);

            // Clearing LoadingOtpList lets the count label and the empty-list prompt appear.
            // Clearing _needUpdateOtpList stops the next main-page visit from loading again.
            LoadingOtpList = false;
            _needUpdateOtpList = false;
            Busy = false;
        }

        // Get OTP secret code
        private string GetOtpSecretCode(int slot, OtpType type)
        {
            // Returns an empty string when the device read fails, and that empty string is what
            // the item then shows as its password.
            var secret = "";

            RunDevice(() =>
            {
                var status = _ctap2.RalnonoOtpGetVerificationCode(slot, type, out var code);

                if (status == WIN32_ERROR.NO_ERROR)
                {
                    secret = code;
                }

                return status;
            }, CurrentDevicePath);

            return secret;
        }

        // Handle collection change for OtpList
        private void OtpList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Add and Remove change the count, so the select-all state, count label, empty prompt
            // and the add button's enabled state are all refreshed.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:

                    UpdateSelectAllOtpItems();
                    OnPropertyChanged(nameof(IsSelectAllOtpsEnabled));
                    OnPropertyChanged(nameof(OtpCountInfo));
                    OnPropertyChanged(nameof(PromptNoOtpRecordVisibility));
                    OtpAddButtonCommand?.NotifyCanExecuteChanged();
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // do nothing
                    break;
                default:
                    break;
            }

            // Each added item is hooked so that a change of its IsChecked reaches the select-all
            // logic. Removed items are unhooked so they stop affecting it.
            if (e.NewItems != null)
            {
                foreach (OtpItem item in e.NewItems)
                {
                    item.PropertyChanged += OtpItems_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (OtpItem item in e.OldItems)
                {
                    item.PropertyChanged -= OtpItems_PropertyChanged;
                }
            }
        }

        // Handle property change for OtpItems
        private void OtpItems_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(OtpItem.IsChecked))
            {
                // Items are hooked only by OtpList_CollectionChanged, so the sender here is an
                // OtpItem.
                var item = (OtpItem)sender!;
                OnOtpItemCheckedChanged(item);
            }
        }

        // Handle OtpItem checked changed
        private void OnOtpItemCheckedChanged(OtpItem item)
        {
            // These branches write the backing field instead of SelectAllOtpItems, so the setter's
            // loop over every item does not run. Unchecking one item therefore clears only the
            // header box and leaves the other items checked.
            if (SelectAllOtpItems)
            {
                if (!item.IsChecked)
                {
                    _selectAllOtpItems = false;
                    OnPropertyChanged(nameof(SelectAllOtpItems));
                }
            }
            else
            {
                lock (_otpListLock)
                {
                    // When the last unchecked item gets checked, the header box turns on. C# locks
                    // are re-entrant, so this also works while the SelectAllOtpItems setter holds
                    // _otpListLock on the same thread.
                    if (OtpList.All(x => x.IsChecked))
                    {
                        _selectAllOtpItems = true;
                        OnPropertyChanged(nameof(SelectAllOtpItems));
                    }
                }
            }
        }

        // Bind OTP list to collection view
        private void BindOtpList()
        {
            // This must run before background tasks touch OtpList, because WPF then takes
            // _otpListLock whenever it reads the collection for binding.
            BindingOperations.EnableCollectionSynchronization(OtpList, _otpListLock);
            OtpList.CollectionChanged += OtpList_CollectionChanged;
        }

        // Update select all items for OTPs list
        private void UpdateSelectAllOtpItems()
        {
            // Only lowers an active select-all: adding an unchecked item or emptying the list
            // turns it off, and a false state is never raised here.
            if (_selectAllOtpItems)
            {
                // Do not check too much, for the sake of performance

                _selectAllOtpItems = (OtpList.Count != 0) && !OtpList.Any(x => !x.IsChecked);
                OnPropertyChanged(nameof(SelectAllOtpItems));
                // Note that it is not necessary to check if the select all checkbox is checked here, because it does not have side effects
            }
        }

        public static bool ValidateOtpNameValue(ref string text)
        {
            // Text over MaxNameLength loses its last character and the method returns false. One
            // call shortens the text by one character only.
            if (!string.IsNullOrEmpty(text) && text.Length > RalnonoOtp.MaxNameLength)
            {
                text = text[..^1];
                return false;
            }
            return true;
        }

        public int[] ValidOtpNumDigits => [6, 8, 10];

        public uint OtpCounter
        {
            get => _otpCounter;
            set
            {
                if (_otpCounter != value)
                {
                    // Reaching 30 marks the start of a half minute (seconds 0 and 30), which is
                    // when fresh codes are fetched.
                    if (value == 30)
                    {
                        UpdateOtpPasswords();
                    }
                    _otpCounter = value;
                    OnPropertyChanged(nameof(OtpCounter));
                    OnPropertyChanged(nameof(OtpRemaining));
                }
            }
        }

        /// <summary>
        /// Remaining time as a whole percentage of 30 seconds: 15 gives 50, and 1 gives 3 because
        /// the division truncates.
        /// </summary>
        public uint OtpRemaining => OtpCounter * 100 / 30;

        public OtpItem? SelectedOtpItem
        {
            get => _selectedOtpItem;
            set
            {
                _selectedOtpItem = value;
                OnPropertyChanged(nameof(SelectedOtpItem));
            }
        }

        // Select all checkbox for OTP list
        public bool SelectAllOtpItems
        {
            get => _selectAllOtpItems;
            set
            {
                // Items are checked or unchecked only on the main OTP page. Each item change
                // re-enters OnOtpItemCheckedChanged, which finds the field already updated and
                // leaves it as it is.
                if (value != _selectAllOtpItems)
                {
                    _selectAllOtpItems = value;

                    if (CurrentPage == NavItem.Pages.OtpMain)
                    {
                        lock (_otpListLock)
                        {
                            for (var i = 0; i < OtpList.Count; i++)
                            {
                                OtpList[i].IsChecked = value;
                            }
                        }
                    }

                    OnPropertyChanged(nameof(SelectAllOtpItems));
                }
            }
        }

        // OTP count info for Label
        public string OtpCountInfo
        {
            get
            {
                // Shows used slots against capacity, for example 3/ followed by MaxSlots when
                // three slots are loaded.
                if (!LoadingOtpList)
                    return $"{OtpList.Count}/{RalnonoOtp.MaxSlots}";

                // Show blank when loading OTP list to avoid inconsistent UI
                return "";
            }
        }

        // Determine whether SelectAllOtpsCheckBox is enabled
        public bool IsSelectAllOtpsEnabled => OtpList.Count > 0;

        // Determine whether PromptNoOtpRecord is visible
        public bool PromptNoOtpRecordVisibility => !LoadingOtpList && OtpList.Count == 0;

        // Determine the visibility of OtpPinAuthenPanel
        public bool OtpAuthVisibility
        {
            get
            {
                // Reading this getter while the PIN page is selected clears select-all without
                // touching the items and refreshes the dependent bindings. The _needUpdateOtpList
                // flag is also set here, before the main page is reached.
                var r = SelectedOtpNavItem?.Page == NavItem.Pages.AuthOtpPin;

                if (r)
                {
                    _selectAllOtpItems = false;
                    OnPropertyChanged(nameof(OtpPinAuthen));
                    OnPropertyChanged(nameof(SelectAllOtpItems));
                    OnPropertyChanged(nameof(IsSelectAllOtpsEnabled));
                    _needUpdateOtpList = true; // avoid getting loading OTP list before entering PIN
                }

                return r;
            }
        }

        // Determine the visibility of OtpMainPanel
        public bool OtpMainVisibility
        {
            get
            {
                var r = SelectedOtpNavItem?.Page == NavItem.Pages.OtpMain;

                if (r)
                {
                    SelectedOtpItem = null;

                    // Clearing under the lock before the background load starts keeps old entries
                    // from mixing with freshly read ones. LoadingOtpList blanks the count until
                    // GetOtpsSetting finishes.
                    if (_needUpdateOtpList)
                    {
                        LoadingOtpList = true;
                        lock (_otpListLock)
                        {
                            OtpList.Clear();
                        }
                        RunTask(GetOtpsSetting);
                    }

                    // The timer starts on every evaluation that finds the main page shown.
                    // StartGetOtpPasswords replaces any running timer rather than adding a second
                    // one.
                    StartGetOtpPasswords();
                }
                else
                {
                    // Leaving the main page stops code refreshes.
                    StopGetOtpPasswords();
                    OnPropertyChanged(nameof(IsSelectAllOtpsEnabled));
                }

                return r;
            }
        }

        // New OtpSetting
        public OtpSetting NewOtpSetting
        {
            get => _newOtpSetting;
            set
            {
                _newOtpSetting = value;
                OnPropertyChanged(nameof(NewOtpSetting));
            }
        }

        // Determine the visibility of OtpAddPanel
        public bool OtpAddVisibility
        {
            get
            {
                var r = SelectedOtpNavItem?.Page == NavItem.Pages.OtpAdd;

                if (r)
                {
                    // Each showing of the add panel starts from a fresh default OtpSetting, so
                    // values from an earlier add do not carry over.
                    NewOtpSetting = new OtpSetting();
                }

                return r;
            }
        }

        // Determine the visibility of OtpEditPanel
        public bool OtpEditVisibility
        {
            get
            {
                var r = SelectedOtpNavItem?.Page == NavItem.Pages.OtpEdit;

                if (r)
                {
                    NewOtpSetting = new OtpSetting();
                    // Only the name is copied from the selected item, and the other settings start
                    // from defaults.
                    if (SelectedOtpItem != null)
                    {
                        NewOtpSetting.Name = SelectedOtpItem.Name;
                    }
                }

                return r;
            }
        }

        // Determine the visibility of OtpDeletePanel
        public bool OtpDeleteVisibility => SelectedOtpNavItem?.Page == NavItem.Pages.OtpDelete;

        public bool LoadingOtpList
        {
            get => _loadingOtpList;
            set
            {
                // OtpCountInfo and PromptNoOtpRecordVisibility are also notified here because both
                // depend on this flag.
                _loadingOtpList = value;
                OnPropertyChanged(nameof(LoadingOtpList));
                // Update UI
                OnPropertyChanged(nameof(OtpCountInfo));
                OnPropertyChanged(nameof(PromptNoOtpRecordVisibility));
            }
        }

        // OtpPIN length hint
        public string OtpPinLengthHint
        {
            get
            {
                // The resource text is split at underscores. The first piece goes after the
                // minimum and the second after the maximum.
                var str = Resources.To_Characters.Split('_');
                return Utils.JoinWords([RalnonoOtp.MinPinLength.ToString(), str[0], RalnonoOtp.MaxPinLength.ToString(), str[1]]);
            }
        }

        // Name length hint
        public string OtpNameLengthHint
        {
            get
            {
                var str = Resources.To_Characters.Split('_');
                // Uses the same layout as the PIN hint, with a fixed minimum of 1.
                return Utils.JoinWords(["1", str[0], RalnonoOtp.MaxNameLength.ToString(), str[1]]);
            }
        }

        // Current OtpPIN
        public string CurrentOtpPin
        {
            get => _currentOtpPin;
            set
            {
                _currentOtpPin = value;
                // Every PIN setter recomputes _otpPinInputDone, which serves as the save command's
                // can-execute test.
                _otpPinInputDone = CheckOtpPinInputDone();
                OnPropertyChanged(nameof(CurrentOtpPin));
            }
        }

        // New OtpPIN
        public string NewOtpPin
        {
            get => _newOtpPin;
            set
            {
                _newOtpPin = value;
                _otpPinInputDone = CheckOtpPinInputDone();
                OnPropertyChanged(nameof(NewOtpPin));
            }
        }

        // Confirm OtpPIN
        public string ConfirmOtpPin
        {
            get => _confirmOtpPin;
            set
            {
                _confirmOtpPin = value;
                _otpPinInputDone = CheckOtpPinInputDone();
                OnPropertyChanged(nameof(ConfirmOtpPin));
            }
        }

        // OtpPIN for authentication
        public string AuthOtpPin
        {
            get => _authOtpPin;
            set
            {
                _authOtpPin = value;
                _otpPinInputDone = CheckOtpPinInputDone();
                OnPropertyChanged(nameof(AuthOtpPin));
            }
        }

        /// <summary>
        /// Chooses between authentication mode (check AuthOtpPin) and change mode (current, new and
        /// confirm PINs) for input checks, validation and the save handler. It raises no change
        /// notification.
        /// </summary>
        public bool OtpPinAuthen { get; set; }

        private bool ValidateOtpPinAuthentication(out string outMessage)
        {
            var min = RalnonoOtp.MinPinLength;
            var max = RalnonoOtp.MaxPinLength;
            // Both bounds are inclusive. An out-of-range length yields a message built from three
            // underscore-separated resource pieces placed around min and max.
            if (AuthOtpPin.Length < min || AuthOtpPin.Length > max)
            {
                var str = Resources.PINLengthMustBe_To_Characters.Split('_');
                outMessage = Utils.JoinWords([str[0], min.ToString(), str[1], max.ToString(), str[2]]);
                return false;
            }
            outMessage = "";
            return true;
        }

        private bool ValidateOtpPinChange(out string outMessage)
        {
            var min = RalnonoOtp.MinPinLength;
            var max = RalnonoOtp.MaxPinLength;
            // Only the new and confirm PINs are length-checked here. Lengths are tested before
            // equality, so a matching pair that is too short still gets the length message.
            if (NewOtpPin.Length < min ||
                NewOtpPin.Length > max ||
                ConfirmOtpPin.Length < min ||
                ConfirmOtpPin.Length > max)
            {
                var str = Resources.PINLengthMustBe_To_Characters.Split('_');
                outMessage = Utils.JoinWords([str[0], min.ToString(), str[1], max.ToString(), str[2]]);
                return false;
            }
            if (NewOtpPin != ConfirmOtpPin)
            {
                outMessage = Resources.PINsDoNotMatch;
                return false;
            }
            outMessage = "";
            return true;
        }

        // Clear OtpPINs fields
        private void ClearOtpPins()
        {
            AuthOtpPin = "";
            CurrentOtpPin = "";
            NewOtpPin = "";
            ConfirmOtpPin = "";
        }

        // Change OtpPIN
        private WIN32_ERROR OtpChangePin()
        {
            // Authenticate
            var r = RunDevice(() =>
            {
                // The new PIN is set only after the current PIN authenticates, and the first
                // non-success status is returned.
                return _ctap2.RalnonoOtpPinAuthenticate(CurrentOtpPin);
            }, CurrentDevicePath);

            // Set new PIN
            if (r == WIN32_ERROR.NO_ERROR)
            {
                r = RunDevice(() =>
                {
                    return _ctap2.RalnonoOtpSetPin(NewOtpPin);
                }, CurrentDevicePath);
            }

            return r;
        }

        // Authenticate OtpPIN
        private WIN32_ERROR OtpPinAuthenticate()
        {
            return RunDevice(() =>
            {
                return _ctap2.RalnonoOtpPinAuthenticate(AuthOtpPin);
            }, CurrentDevicePath);
        }

        // Save OtpPIN button handler
        private void OtpPinSaveButtonHandler(object? param)
        {
            RunTask(() =>
            {
                var valid = false;
                var messageTitle = OtpPinAuthen ? Resources.PINAuthentication : Resources.PINSetChange;
                var messageText = "";

                // Check if PIN is valid
                if (OtpPinAuthen)
                {
                    valid = ValidateOtpPinAuthentication(out messageText);
                }
                else
                {
                    valid = ValidateOtpPinChange(out messageText);
                }

                if (!valid)
                {
                    MessageBox(messageTitle, messageText, showIcon: true, result: false);
                    return;
                }

                // Authentication reports only failures, while a change reports its outcome either
                // way. Any non-success status in change mode is shown with the OriginalPINIsWrong
                // text.
                var status = OtpPinAuthen ? OtpPinAuthenticate() : OtpChangePin();

                if (OtpPinAuthen)
                {
                    if (status != WIN32_ERROR.NO_ERROR)
                    {
                        MessageBox(messageTitle, Resources.WrongPIN, showIcon: true, result: false);
                    }
                }
                else
                {
                    var isOk = status == WIN32_ERROR.NO_ERROR;
                    var resultText = isOk ? Resources.NewPINIsSet : Resources.OriginalPINIsWrong;
                    MessageBox(messageTitle, resultText, showIcon: true, result: isOk);
                }

                // Only success leaves the PIN page for the target page. On failure the entered
                // fields stay in place.
                if (status == WIN32_ERROR.NO_ERROR) ToTargetPage();
            });
        }

        public RelayCommand<object> OtpPinSaveButtonCommand => _otpPinSaveButtonCommand ??=
            new RelayCommand<object>(OtpPinSaveButtonHandler, _ => _otpPinInputDone);

        public RelayCommand<object> OtpPinCancelButtonCommand => _otpPinCancelButtonCommand ??=
            new RelayCommand<object>(_ => ToLastPage());

        public RelayCommand<object> OtpCopyButtonCommand => _otpCopyButtonCommand ??=
            new RelayCommand<object>(param =>
            {
                // Copies the item's current code, which is empty if its last read failed.
                if (param is OtpItem item)
                {
                    try
                    {
                        Clipboard.SetText(item.Password);
                    }
                    catch (Exception) { }
                }
            }, param => param is OtpItem);

        // Get the first empty OTP slot
        private int GetEmptyOtpSlot()
        {
            lock (_otpListLock)
            {
                // Returns the lowest slot number that has no item: with slots 1, 2 and 4 in use it
                // returns 3. A return of -1 means every slot from 1 to MaxSlots is taken.
                for (var i = 1; i <= RalnonoOtp.MaxSlots; i++)
                {
                    if (!OtpList.Any(x => x.Slot == i))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        // Add OTP button handler
        private void OtpAddHandler(object? param)
        {
            RunTask(() =>
            {
                // The free slot is taken from the local list, not read from the key, so it
                // reflects the last load plus local adds.
                var slot = GetEmptyOtpSlot();

                if (slot == -1)
                {
                    MessageBox(Resources.AddNewSlot, Resources.NoEmptySlotAvailable, showIcon: true, result: false);
                    return;
                }

                var status = RunDevice(() =>
                {
                    // The name is written only after the setting succeeds, and a failure at either
                    // step leaves OtpList unchanged.
                    var r = _ctap2.RalnonoOtpSetSetting(slot, NewOtpSetting);

                    if (r == WIN32_ERROR.NO_ERROR)
                        r = _ctap2.RalnonoOtpSetName(slot, NewOtpSetting.Name);

                    return r;
                }, CurrentDevicePath);

                string resultText;
                var isOk = status == WIN32_ERROR.NO_ERROR;
                if (isOk)
                {
                    lock (_otpListLock)
                    {
                        // The new item is added locally instead of reloading all slots. Its Add
                        // event refreshes the count, the select-all state and the add button.
                        OtpList.Add(new OtpItem(slot, NewOtpSetting));
                    }
                    resultText = Resources.NewOTPSettingIsAdded;
                }
                else
                {
                    resultText = Resources.FailedToAddNewOTPSetting;
                }
                MessageBox(Resources.AddNewSlot, resultText, showIcon: true, result: isOk);

                if (status == WIN32_ERROR.NO_ERROR) ToTargetPage();
            });
        }

        public RelayCommand<object> OtpAddButtonCommand => _otpAddButtonCommand ??= 
            new RelayCommand<object>(_ => CurrentPage = NavItem.Pages.OtpAdd, _ =>
            {
                lock (_otpListLock)
                {
                    // The button is enabled while a slot is free. OtpList_CollectionChanged calls
                    // NotifyCanExecuteChanged, so this is re-checked after each add or remove.
                    return OtpList.Count < RalnonoOtp.MaxSlots;
                }
            });

        public RelayCommand<object> OtpEditButtonCommand => _otpEditButtonCommand ??= 
            new RelayCommand<object>(_ => CurrentPage = NavItem.Pages.OtpEdit, _ => SelectedOtpItem != null);

        /// <summary>
        /// Navigates to the delete page only while at least one item is checked.
        /// </summary>
        public RelayCommand<object> OtpDeleteButtonCommand => _otpDeleteButtonCommand ??= 
            new RelayCommand<object>(_ => CurrentPage = NavItem.Pages.OtpDelete, _ =>
            {
                lock (_otpListLock)
                {
                    return OtpList.Any(p => p.IsChecked);
                }
            });
    }
}
