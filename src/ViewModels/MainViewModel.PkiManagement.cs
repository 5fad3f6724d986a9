/*
 * Holds the PKI side of the main view model: bound token-name and PIN fields with their length
 * hints and checks, visibility flags computed from the current navigation pages, and commands that
 * act on the selected token. Each token action follows the same order: validate the typed values,
 * open a session on the selected slot, log in, call the PKI helper, then close the session and
 * navigate. `_pkiAuthenAction` decides which action the shared PIN dialog runs. The page decides
 * whether login and logout use the SO or the user role. `CertificateInfoList` is shared with
 * background tasks and is changed under `_pkiCertLock`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Windows.Win32.Foundation;
using FidoKeyManager.Components;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Pki;
using FidoKeyManager.Properties;
using Microsoft.Win32;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel : BaseClassPropertyChanged
    {
        #region propertyPKIDefault
        /// <summary>
        /// Toggling the flag clears the typed SO PIN. While the flag is true, `PkiDefaultSoPin`
        /// returns the factory PIN instead of the typed value.
        /// </summary>
        public bool PkiUseDefaultSoPin
        {
            get => _pkiUseDefaultSoPin;
            set
            {
                _pkiUseDefaultSoPin = value;
                OnPropertyChanged("PkiUseDefaultSoPin");
                // Assigning through the property rather than the field also raises
                // `PkiDefaultSoPin`'s change notification, so a bound box re-reads the factory PIN
                // or an empty entry.
                PkiDefaultSoPin = "";
            }
        }

        /// <summary>
        /// Mirrors `PkiUseDefaultSoPin` for the user PIN: toggling it clears the typed user PIN,
        /// and while it is true the factory PIN is returned.
        /// </summary>
        public bool PkiUseDefaultUserPin
        {
            get => _pkiUseDefaultUserPin;
            set
            {
                _pkiUseDefaultUserPin = value;
                OnPropertyChanged("PkiUseDefaultUserPin");
                PkiDefaultUserPin = "";
            }
        }

        /// <summary>
        /// While `PkiUseDefaultTokenName` is true, the getter ignores the stored name and returns a
        /// fixed label. The setter still stores the typed value, so it comes back once the flag is
        /// cleared.
        /// </summary>
        public string PkiDefaultTokenName
        {
            get => PkiUseDefaultTokenName ? "PocketKey-PKI" : _pkiDefaultTokenName;
            set
            {
                _pkiDefaultTokenName = value;
                OnPropertyChanged("PkiDefaultTokenName");
            }
        }

        /// <summary>
        /// The stored value survives only until `PkiUseDefaultSoPin` changes again, because that
        /// setter empties it.
        /// </summary>
        public string PkiDefaultSoPin
        {
            get => PkiUseDefaultSoPin ? _factoryPin : _pkiDefaultSoPin;
            set
            {
                _pkiDefaultSoPin = value;
                OnPropertyChanged("PkiDefaultSoPin");
            }
        }

        public string PkiDefaultUserPin
        {
            get => PkiUseDefaultUserPin ? _factoryPin : _pkiDefaultUserPin;
            set
            {
                _pkiDefaultUserPin = value;
                OnPropertyChanged("PkiDefaultUserPin");
            }
        }
        #endregion propertyPKIDefault

        #region PkiInitialize

        public string PkiTokenName
        {
            get => _pkiTokenName;
            set
            {
                _pkiTokenName = value;
                OnPropertyChanged("PkiTokenName");
            }
        }

        /// <summary>
        /// The resource text is split at underscores, and its first two pieces follow the bounds 1
        /// and `_maxTokenNameLen`. The template therefore needs at least one underscore, or reading
        /// `words[1]` throws.
        /// </summary>
        public string PkiTokenNameLengthHint
        {
            get
            {
                string[] words = Resources.To_Characters.Split('_');
                return Utils.JoinWords([1.ToString(), words[0], _maxTokenNameLen.ToString(), words[1]]);
            }
        }


        /// <summary>
        /// Uses the same template as the token-name hint, with fixed bounds 1 and 255 for the
        /// certificate password.
        /// </summary>
        public string PkiCertPasswordLengthHint
        {
            get
            {
                string[] words = Resources.To_Characters.Split('_');
                return Utils.JoinWords([1.ToString(), words[0], 255.ToString(), words[1]]);
            }
        }

        /// <summary>
        /// Receives the edited text by reference. Null or empty text passes. Text longer than
        /// `_maxTokenNameLen` loses its final character, is written back, and is reported with
        /// false. Only one character is removed per call, so text that is one over the limit, as
        /// after a single keystroke, ends exactly at the limit.
        /// </summary>
        public bool ValidatePkiTokenNameValue(ref string text)
        {
            if (!string.IsNullOrEmpty(text) && text.Length > _maxTokenNameLen)
            {
                text = text[0..^1];
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the same underscore template with `_minDefaultTokenPinLen` and
        /// `_maxDefaultTokenPinLen`.
        /// </summary>
        public string PkiDefaultPinLengthHint
        {
            get
            {
                string[] words = Resources.To_Characters.Split('_');
                return Utils.JoinWords([_minDefaultTokenPinLen.ToString(), words[0], _maxDefaultTokenPinLen.ToString(), words[1]]);
            }
        }

        /// <summary>
        /// Applies the same one-character trim as `ValidatePkiTokenNameValue`, with
        /// `_maxDefaultTokenPinLen` as the limit.
        /// </summary>
        public bool ValidatePkiDefaultPin(ref string text)
        {
            if (!string.IsNullOrEmpty(text) && text.Length > _maxDefaultTokenPinLen)
            {
                text = text[0..^1];
                return false;
            }
            return true;
        }

        /// <summary>
        /// The bounds come from the selected token. With no token selected, both stay 0, so an
        /// empty PIN passes (0 is neither below 0 nor above 0) and any non-empty PIN fails.
        /// Example: with bounds 4 and 8, a 3-character PIN gives false plus the length message.
        /// </summary>
        private bool ValidatePkiPinAuthentication(out string outMessage)
        {
            ulong minPinLen = 0;
            ulong maxPinLen = 0;

            if (SelectedPkiItem != null)
            {
                minPinLen = SelectedPkiItem.MinPinLen;
                maxPinLen = SelectedPkiItem.MaxPinLen;
            }

            if ((ulong)AuthPkiPin.Length < minPinLen || (ulong)AuthPkiPin.Length > maxPinLen)
            {
                // The template is split into three pieces around the two bounds, so it must
                // contain at least two underscores.
                string[] words = Resources.PINLengthMustBe_To_Characters.Split('_');

                outMessage = Utils.JoinWords([words[0], minPinLen.ToString(), words[1], maxPinLen.ToString(), words[2]]);
                return false;
            }

            outMessage = "";
            return true;
        }

        /// <summary>
        /// Both the new and the confirmation PIN must be within the token's bounds before equality
        /// is checked. Two short PINs that also differ therefore report the length message, not the
        /// mismatch.
        /// </summary>
        private bool ValidatePkiPinChange(out string outMessage)
        {
            ulong minPinLen = 0;
            ulong maxPinLen = 0;

            if (SelectedPkiItem != null)
            {
                minPinLen = SelectedPkiItem.MinPinLen;
                maxPinLen = SelectedPkiItem.MaxPinLen;
            }

            if ((ulong)NewPkiPin.Length < minPinLen || (ulong)NewPkiPin.Length > maxPinLen ||
                (ulong)ConfirmPkiPin.Length < minPinLen || (ulong)ConfirmPkiPin.Length > maxPinLen)
            {
                string[] words = Resources.PINLengthMustBe_To_Characters.Split('_');

                outMessage = Utils.JoinWords([words[0], minPinLen.ToString(), words[1], maxPinLen.ToString(), words[2]]);
                return false;
            }
            if (NewPkiPin != ConfirmPkiPin)
            {
                outMessage = Resources.PINsDoNotMatch;
                return false;
            }

            outMessage = "";
            return true;
        }
        /// <summary>
        /// Empties every PIN and password field the PKI pages bind to, including the certificate
        /// password.
        /// </summary>
        private void ClearPkiPins()
        {
            AuthPkiPin = "";
            AuthPkiCertPassword = "";
            CurrentPkiPin = "";
            NewPkiPin = "";
            ConfirmPkiPin = "";
        }

        /// <summary>
        /// Reading this getter has side effects. When the certificate page is shown and a reload is
        /// pending, it raises the loading flag, empties the list and starts `EnumerateCertificates`
        /// on a background task. The pending flag is set by `PkiUserChangeVisibility`.
        /// </summary>
        public bool PkiCertMainVisibility
        {
            get
            {
                bool vis = (SelectedPkiNavItem?.Page == NavItem.Pages.PkiCertMain);

                if (vis && _needUpdatePkiCertList)
                {
                    LoadingPkiCertList = true;
                    // The list is cleared under `_pkiCertLock` because the import and delete tasks
                    // also change it from background threads.
                    lock (_pkiCertLock)
                        CertificateInfoList.Clear();
                    RunTask(EnumerateCertificates);
                }

                return vis;
            }
        }

        public bool PkiInitializationVisibility => (SelectedMainNavItem?.Page == NavItem.Pages.PkiInitialization) && (SelectedPkiNavItem == null);

        public bool PkiManagementVisibility => (SelectedMainNavItem?.Page == NavItem.Pages.PkiManagement) && (SelectedPkiNavItem == null);
        public bool PkiTokenListVisibility => !IsFidoSelected && (SelectedMainNavItem?.Page != NavItem.Pages.About);
        /// <summary>
        /// On the SO page for token initialisation, the SO PIN prompt is shown only when the token
        /// is not blank. Whenever the prompt is visible, a change notification for `PkiSoPinAuthen`
        /// makes bindings re-read it.
        /// </summary>
        public bool PkiSoChangeVisibility
        {
            get
            {
                bool vis = ((SelectedPkiNavItem?.Page == NavItem.Pages.AuthPkiSoPinInitToken && !IsBlankToken) ||
                    SelectedPkiNavItem?.Page == NavItem.Pages.ChangePkiSoPin);

                if (vis)
                    OnPropertyChanged("PkiSoPinAuthen");

                return vis;
            }
        }
        public bool PkiUnblockUserPinVisibility => SelectedPkiNavItem?.Page == NavItem.Pages.AuthPkiSoPinUnblockUserPin;
        /// <summary>
        /// When the main navigation asks for the user PIN in front of the certificate page, with no
        /// PKI sub-page selected, the certificate list is marked for reload.
        /// `PkiCertMainVisibility` acts on that mark once the certificate page appears.
        /// </summary>
        public bool PkiUserChangeVisibility
        {
            get
            {
                bool isCertPage = SelectedMainNavItem?.Page == NavItem.Pages.AuthPkiUserPinCert && SelectedPkiNavItem == null;
                if (isCertPage)
                    _needUpdatePkiCertList = true;

                bool vis = isCertPage ||
                    SelectedPkiNavItem?.Page == NavItem.Pages.ChangePkiUserPin ||
                    SelectedPkiNavItem?.Page == NavItem.Pages.AuthPkiUserPinRename;

                if (vis)
                    OnPropertyChanged("PkiUserPinAuthen");
                return vis;
            }
        }

        public bool PkiCertPasswordAuthVisibility => SelectedPkiNavItem?.Page == NavItem.Pages.AuthPkiCertPassword;

        /// <summary>
        /// The value is stored in `_pkiAuthenRetryCount`.
        /// </summary>
        public uint PkiSoAuthRetryCount
        {
            get => _pkiAuthenRetryCount;
            set
            {
                _pkiAuthenRetryCount = value;
                OnPropertyChanged("PkiSoAuthRetryCount");
            }
        }
        #endregion PkiInitialize

        #region OnPKINavItemClickedCommand

        /// <summary>
        /// The command is created on first use. Its parameter is cast to `NavItem.Pages`, so the
        /// view must pass a page value; any other type throws on the cast.
        /// </summary>
        private RelayCommand<object>? _onPkiNavItemClicked;
        public RelayCommand<object> OnPkiNavItemClicked
        {
            get => _onPkiNavItemClicked ?? (_onPkiNavItemClicked = new(param => { CurrentPage = (NavItem.Pages)param; }));
        }
        #endregion OnPKINavItemClickedCommand

        /// <summary>
        /// Picks the PKCS#11 user type that `PkiPinAuthenticate` logs in with. SO is used for
        /// initialisation, unblocking and SO PIN change. User is used for rename, certificates and
        /// user PIN change. Any other page falls back to SO.
        /// </summary>
        CKU _pkiUserType => CurrentPage switch
        {
            NavItem.Pages.AuthPkiSoPinInitToken => CKU.CKU_SO,
            NavItem.Pages.AuthPkiSoPinUnblockUserPin => CKU.CKU_SO,
            NavItem.Pages.AuthPkiUserPinRename => CKU.CKU_USER,
            NavItem.Pages.AuthPkiUserPinCert => CKU.CKU_USER,
            NavItem.Pages.ChangePkiSoPin => CKU.CKU_SO,
            NavItem.Pages.ChangePkiUserPin => CKU.CKU_USER,
            _ => CKU.CKU_SO,
        };

        /// <summary>
        /// Logs in with the page's role first, then changes the PIN from `CurrentPkiPin` to
        /// `NewPkiPin`. A login error is returned unchanged, and a missing slot gives
        /// `ERROR_BAD_DEVICE_PATH`. The session is left open here; the save handler's callback
        /// closes it after a successful result is confirmed.
        /// </summary>
        WIN32_ERROR PkiChangePin()
        {
            WIN32_ERROR pkiChanged = PkiPinAuthenticate();
            if (pkiChanged == WIN32_ERROR.NO_ERROR)
            {
                if (SelectedPkiItem?.Slot != null)
                {
                    Busy = true;
                    pkiChanged = (_ralnonoPki.ChangeTokenPin(CurrentPkiPin, NewPkiPin) ? WIN32_ERROR.NO_ERROR : WIN32_ERROR.ERROR_GENERIC_COMMAND_FAILED);
                    Busy = false;
                }
                else
                    pkiChanged = WIN32_ERROR.ERROR_BAD_DEVICE_PATH;
            }
            return pkiChanged;
        }

        /// <summary>
        /// `AuthPkiPin` is used when either authentication flag is set, otherwise `CurrentPkiPin`.
        /// A failed open or login maps to `ERROR_NOT_AUTHENTICATED`. A failed login also closes the
        /// session it opened. On success the session stays open and logged in for the caller.
        /// </summary>
        WIN32_ERROR PkiPinAuthenticate()
        {
            WIN32_ERROR pkiAuthenticated;
            if (SelectedPkiItem?.Slot is ISlot slot)
            {
                Busy = true;
                bool isSoPin = PkiSoPinAuthen || PkiUserPinAuthen;

                bool opened = _ralnonoPki.OpenSession(slot.SlotId);
                if (opened)
                {
                    opened = _ralnonoPki.Login(slot.SlotId, isSoPin ? AuthPkiPin : CurrentPkiPin, _pkiUserType);
                    if (!opened)
                        _ralnonoPki.CloseSession();
                }

                pkiAuthenticated = (opened ? WIN32_ERROR.NO_ERROR : WIN32_ERROR.ERROR_NOT_AUTHENTICATED);
                Busy = false;
            }
            else pkiAuthenticated = WIN32_ERROR.ERROR_BAD_DEVICE_PATH;

            return pkiAuthenticated;
        }

        /// <summary>
        /// With `login` false, only the open result is returned. With `login` true, `Relogin` is
        /// called without a PIN, and if it fails the session is closed again. Without a selected
        /// slot, nothing is called and the result is false.
        /// </summary>
        private bool PkiOpen(bool login = true)
        {
            bool opened = false;
            if (SelectedPkiItem?.Slot is ISlot slot)
                opened = _ralnonoPki.OpenSession(slot.SlotId);

            if (!login)
                return opened;

            if (opened)
            {
                opened = _ralnonoPki.Relogin();
                if (!opened)
                    _ralnonoPki.CloseSession();
            }
            return opened;
        }

        /// <summary>
        /// The logout role follows the current page: certificate, password, delete and rename pages
        /// count as user sessions, all others as SO. `CloseSession` runs whether or not logout is
        /// requested.
        /// </summary>
        private void PkiClose(bool logout = true)
        {
            if (logout)
            {
                bool loginAsUser = CurrentPage switch
                {
                    NavItem.Pages.PkiCertMain => true,
                    NavItem.Pages.AuthPkiUserPinCert => true,
                    NavItem.Pages.AuthPkiCertPassword => true,
                    NavItem.Pages.PkiCertDelete => true,
                    NavItem.Pages.AuthPkiUserPinRename => true,
                    _ => false,
                };
                _ralnonoPki.Logout(loginAsUser);
            }

            _ralnonoPki.CloseSession();
        }

        /// <summary>
        /// For each listed card name, the registry values `ATR` and `ATRMask` are read. A pair is
        /// kept only when both are non-empty byte arrays; missing values or values of another type
        /// skip that card. Entries are appended to `_pkiAtrs`.
        /// </summary>
        private void InitPkiAtrs()
        {
            string[] pkiNames = ["AFD Cryptographic CL Smart Card", "AFD Cryptographic Smart Card", "ACOS5-EVO Cryptographic CL Smart Card", "ACOS5-EVO Cryptographic Smart Card"];

            foreach (string name in pkiNames)
            {
                byte[] atr = [];
                byte[] atrMask = [];
                var regKeys = PkiRegistry.ReadAllValues(name);

                regKeys.TryGetValue("ATR", out var atrObj);
                if (atrObj is byte[] atrBytes)
                    atr = atrBytes;

                regKeys.TryGetValue("ATRMask", out var atrMaskObj);
                if (atrMaskObj is byte[] atrMaskBytes)
                    atrMask = atrMaskBytes;

                if (atr.Length != 0 && atrMask.Length != 0)
                    _pkiAtrs.Add(new PkiAtrStruct()
                    {
                        atr = atr,
                        atrMask = atrMask,
                    });
            }
        }

        /// <summary>
        /// On arrival, the ATR is read from the reader and remembered per reader name. On removal
        /// the card can no longer be read, so the remembered ATR is used and then forgotten. A card
        /// counts as PKI when some entry's ATR equals the card ATR passed through `Utils.AndBytes`
        /// with that entry's mask. The PC/SC helper is disposed when the check ends.
        /// </summary>
        private bool CheckPkiCards(bool arrival, string readerName)
        {
            byte[] atr;
            bool found = false;
            using (PcscHelper pcsc = new PcscHelper(WaitUserTouchAction))
            {
                atr = [];
                if (arrival)
                {
                    atr = pcsc.GetAtr(readerName);
                    if (atr.Length != 0)
                        _pkiSavedAtrs[readerName] = atr;
                }
                else
                {
                    if (_pkiSavedAtrs.TryGetValue(readerName, out byte[]? value))
                    {
                        atr = value;
                        _ = _pkiSavedAtrs.Remove(readerName);
                    }
                }

                if (_pkiAtrs.Any(x => x.atr.SequenceEqual(Utils.AndBytes(atr, x.atrMask))))
                    found = true;
            }

            return found;
        }
        
        /// <summary>
        /// Validates the dialog input according to `_pkiAuthenAction`, runs that action on a
        /// background task, and reports the outcome. Only a successful outcome closes the session
        /// and moves to the target page.
        /// </summary>
        private void PkiPinSaveButtonHandler(object? param)
        {
            // Runs only on a true result: it resets the pending action, logs out, closes the
            // session the action left open, and navigates.
            System.Action<bool> callback = res =>
            {
                if (res)
                {
                    _pkiAuthenAction = PkiAuthenActions.None;
                    PkiClose();
                    ToTargetPage();
                }
            };

            RunTask(() =>
            {
                bool valid;
                string message = "";
                bool isAuthentication = PkiSoPinAuthen || PkiUserPinAuthen;
                string caption = isAuthentication ? Resources.PINAuthentication : Resources.PINSetChange;

                // Initialising a blank token needs no PIN from the dialog, so validation is
                // skipped.
                if (_pkiAuthenAction == PkiAuthenActions.InitBlankToken)
                {
                    valid = true;
                }
                else if (isAuthentication)
                {
                    valid = ValidatePkiPinAuthentication(out message);
                    // Unblocking needs both the SO PIN and a valid new user PIN with matching
                    // confirmation.
                    if (valid && _pkiAuthenAction == PkiAuthenActions.UnblockUserPin)
                        valid = ValidatePkiPinChange(out message);
                }
                else
                {
                    valid = ValidatePkiPinChange(out message);
                }

                if (!valid)
                {
                    MessageBox(caption, message);
                    return;
                }

                WIN32_ERROR err = _pkiAuthenAction switch
                {
                    PkiAuthenActions.InitToken => PkiInitToken(AuthPkiPin),
                    PkiAuthenActions.InitBlankToken => PkiInitToken(null),
                    PkiAuthenActions.UnblockUserPin => PkiUnblockUserPin(),
                    PkiAuthenActions.Login => PkiPinAuthenticate(),
                    PkiAuthenActions.ChangePin => PkiChangePin(),
                    _ => WIN32_ERROR.ERROR_INVALID_PARAMETER,
                };

                // A locked PIN overrides every other message and leaves the page unchanged.
                if (RalnonoPki.LastError == RalnonoPki.RalnonoPkiError.PinLocked)
                {
                    MessageBox(caption, Resources.PINIsLocked);
                    return;
                }

                valid = (err == WIN32_ERROR.NO_ERROR);
                bool isLogin = (_pkiAuthenAction == PkiAuthenActions.Login);

                // Login and PIN change share the default branch. Authentication yields an empty
                // message on success or `WrongPIN` on failure. A plain change yields `NewPINIsSet`
                // or `OriginalPINIsWrong`.
                string msg = _pkiAuthenAction switch
                {
                    PkiAuthenActions.UnblockUserPin => valid ? Resources.UnblockUserPINSuccessful : (err == WIN32_ERROR.ERROR_NOT_AUTHENTICATED ? Resources.WrongPIN : Resources.UnblockUserPINFailed),
                    PkiAuthenActions.InitBlankToken => valid ? Resources.InitializationSuccessful : (RalnonoPki.LastError == RalnonoPki.RalnonoPkiError.PinIncorrect ? Resources.WrongPIN : Resources.InitializationFailed),
                    PkiAuthenActions.InitToken => valid ? Resources.InitializationSuccessful : (RalnonoPki.LastError == RalnonoPki.RalnonoPkiError.PinIncorrect ? Resources.WrongPIN : Resources.InitializationFailed),
                    _ => isAuthentication ? (valid ? "" : Resources.WrongPIN) : (valid ? Resources.NewPINIsSet : Resources.OriginalPINIsWrong),
                };

                // A successful login skips the dialog and proceeds at once; a failed one only
                // shows the message.
                if (isLogin)
                {
                    if (valid)
                        callback(true);
                    else
                        MessageBox(caption, msg);
                    return;
                }

                // OK reports the result, so the close-and-navigate branch of the callback can
                // only run after a successful action.
                MessageBox(caption, msg, result: valid, callback: callback);
            });
        }

        /// <summary>
        /// Can be executed only while `_pkiPinInputDone` is true.
        /// </summary>
        public RelayCommand<object> PkiPinSaveButtonCommand => _pkiPinSaveButtonCommand ??
                    (_pkiPinSaveButtonCommand = new(PkiPinSaveButtonHandler, _ => _pkiPinInputDone));


        public RelayCommand<object> PkiPinCancelButtonCommand => _pkiPinCancelButtonCommand ??
                    (_pkiPinCancelButtonCommand = new(_ => ToLastPage()));

        /// <summary>
        /// Removes from `certs` every certificate whose thumbprint matches one already listed,
        /// compared without regard to case. It returns whether any were removed. Example: a file
        /// holding two certificates, one already on the token, leaves one to import and returns
        /// true.
        /// </summary>
        private bool ExcludeExistingCertificate(DisposableList<KeyX509Certificates> certs)
        {
            bool excluded = false;
            lock (_pkiCertLock)
            {
                foreach (var existingCert in CertificateInfoList)
                {
                    KeyX509Certificates? item = certs.FirstOrDefault(c => c.certificate.Thumbprint.Equals(existingCert.Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                    {
                        certs.Remove(item);
                        excluded = true;
                    }
                }
            }
            return excluded;
        }

        /// <summary>
        /// Loads the chosen file with the typed password, drops certificates already present, then
        /// logs in again through `PkiOpen`. It imports the rest, closes the session, and appends
        /// the imported entries to the list under the lock. If every certificate was already
        /// present, no session is opened and the result is whatever the exclusion returned.
        /// </summary>
        public void PkiCertPasswordSaveButtonHandler(object? param)
        {
            RunTask(() =>
            {
                Busy = true;

                using var certs = RalnonoPki.LoadCertificates(_certFilePath, AuthPkiCertPassword);
                bool importResult = ExcludeExistingCertificate(certs);
                if (certs.Count > 0)
                {
                    importResult = PkiOpen();
                    if (importResult)
                    {
                        List<RalnonoPki.CertInfo> info = _ralnonoPki.ImportCertificate(certs);
                        PkiClose();

                        importResult = info.Count > 0;
                        if (importResult)
                        {
                            lock (_pkiCertLock)
                            {
                                foreach (var cert in info)
                                {
                                    CertificateInfo ci = new CertificateInfo(cert.CkaId, cert.Cert);
                                    CertificateInfoList.Add(ci);
                                }
                            }
                        }
                    }
                }
                Busy = false;

                string message = importResult ? Resources.CertificateImportSuccessful : RalnonoPki.LastError == RalnonoPki.RalnonoPkiError.PinIncorrect ? Resources.PasswordIsWrong : Resources.FailedToImportCertificate;
                MessageBox(Resources.AddCertificate, message, result: importResult);

                // After a wrong password the page stays, so the password can be typed again; every
                // other outcome moves on.
                if (RalnonoPki.LastError != RalnonoPki.RalnonoPkiError.PinIncorrect)
                    ToTargetPage();

            });
        }

        public RelayCommand<object> PkiCertPasswordSaveButtonCommand => _pkiCertPasswordSaveButtonCommand ??
                   (_pkiCertPasswordSaveButtonCommand = new(PkiCertPasswordSaveButtonHandler, _ => _pkiPinInputDone));


        public RelayCommand<object> PkiCertPasswordCancelButtonCommand => _pkiCertPasswordCancelButtonCommand ??
                  (_pkiCertPasswordCancelButtonCommand = new(_ => ToLastPage()));

        public RelayCommand<object> PkiInitializationOkButtonCommand => _pkiInitializationOkButtonCommand ??
                  (_pkiInitializationOkButtonCommand = new(_ => ToTargetPage()));


        public RelayCommand<object> PkiCertImportOkButtonCommand => _pkiCertImportOkButtonCommand ??
                  (_pkiCertImportOkButtonCommand = new(_ => ToTargetPage()));

        public RelayCommand<object> PkiRenameOkButtonCommand => _pkiRenameOkButtonCommand ??
                  (_pkiRenameOkButtonCommand = new(_ => ToTargetPage()));

        /// <summary>
        /// Single selection, with filters for .p12 and .pfx files.
        /// </summary>
        public static OpenFileDialog OpenFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = Resources.AddCertificate;
            dlg.Multiselect = false;
            dlg.Filter = "P12 Files (*.p12)|*.p12|Pfx Files (*.pfx)|*.pfx";
            return dlg;
        }
        /// <summary>
        /// The chosen path is kept for `PkiCertPasswordSaveButtonHandler`, which runs after the
        /// password page collects the file password.
        /// </summary>
        private void PkiCertAddButtonHandler(object? param)
        {
            OpenFileDialog dlg = OpenFile();
            if (dlg.ShowDialog() == true)
            {
                _certFilePath = dlg.FileName;
                CurrentPage = NavItem.Pages.AuthPkiCertPassword;
            }
        }
        public RelayCommand<object> PkiCertAddButtonCommand => _pkiCertAddButtonCommand ??
            (_pkiCertAddButtonCommand = new(PkiCertAddButtonHandler));

        /// <summary>
        /// Enabled only while at least one listed certificate is selected; the check runs under the
        /// list lock.
        /// </summary>
        public RelayCommand<object> PkiCertDeleteButtonCommand => _pkiCertDeleteButtonCommand ??
           (_pkiCertDeleteButtonCommand = new(execute: _ => { CurrentPage = NavItem.Pages.PkiCertDelete; },
                  canExecute: _ => { lock (_pkiCertLock) return CertificateInfoList.Any(p => p.IsCertificateSelected); }));

        /// <summary>
        /// Deletes every selected certificate within one logged-in session.
        /// </summary>
        private void PkiCertDeleteHandler(object? param)
        {
            RunTask(() =>
            {
                Busy = true;
                if (PkiOpen())
                {
                    // Walks backwards so `RemoveAt` does not shift entries not yet visited. The
                    // first failed delete stops the loop, and certificates already deleted stay
                    // removed from the list.
                    for (int i = CertificateInfoList.Count - 1; i >= 0; i--)
                    {
                        if (CertificateInfoList[i].IsCertificateSelected)
                        {
                            if (!_ralnonoPki.DeleteCertificate(CertificateInfoList[i].CkaId))
                                break;
                            lock (_pkiCertLock)
                                CertificateInfoList.RemoveAt(i);
                        }
                    }
                    // The session is closed only if it was opened. The page changes whether or not
                    // deletion succeeded.
                    PkiClose(true);
                }
                Busy = false;
                ToTargetPage();
            });
        }

        public RelayCommand<object> PkiCertDeleteSaveButtonCommand => _pkiCertDeleteSaveButtonCommand ??
                (_pkiCertDeleteSaveButtonCommand = new(PkiCertDeleteHandler,
                        _ => { lock (_pkiCertLock) return CertificateInfoList.Any(p => p.IsCertificateSelected); }));

        public RelayCommand<object> PkiCertDeleteCancelButtonCommand => _pkiCertDeleteCancelButtonCommand ??
                  (_pkiCertDeleteCancelButtonCommand = new(_ => ToLastPage()));

        /// <summary>
        /// Writes `PkiTokenName` as the token label inside a relogged session. The selected item's
        /// label is updated only when the token accepted it.
        /// </summary>
        private void PkiTokenRenameHandler(object? param)
        {
            RunTask(() =>
            {
                Busy = true;
                bool success = PkiOpen();
                if (success)
                {
                    success = _ralnonoPki.SetTokenLabel(PkiTokenName);
                    PkiClose();
                    if (success && SelectedPkiItem != null)
                        SelectedPkiItem.Label = PkiTokenName;
                }
                Busy = false;

                string message = success ? Resources.RenamePKISuccessful : Resources.RenamePKIFailed;
                MessageBox(Resources.PKIRename, message, result: success);

                ToTargetPage();
            });
        }

        /// <summary>
        /// Enabled only while the typed token name is not empty.
        /// </summary>
        public RelayCommand<object> PkiTokenRenameSaveButtonCommand => _pkiTokenRenameSaveButtonCommand ??
                (_pkiTokenRenameSaveButtonCommand = new(PkiTokenRenameHandler,
                        _ => PkiTokenName.Length > 0));

        public RelayCommand<object> PkiTokenRenameCancelButtonCommand => _pkiTokenRenameCancelButtonCommand ??
                  (_pkiTokenRenameCancelButtonCommand = new(_ => ToLastPage()));
    }
}
