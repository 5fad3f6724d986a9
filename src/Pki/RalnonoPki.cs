/*
 * Drives a PKCS#11 token through the Pkcs11Interop high-level API, and through extra native
 * exports looked up by name in the same loaded module for operations that API lacks. A caller
 * constructs the object, which loads the library, lists tokens with EnumerateTokens, then calls
 * OpenSession and Login before label, PIN, certificate import or delete operations, and ends with
 * Logout, CloseSession or Dispose. A LoginInfo record keeps the slot, the token serial and an
 * encrypted copy of the PIN, so ReloadLibrary can find the token again by serial and Relogin can
 * authenticate again. The native delegates and LastError are static, so every instance and the
 * static helpers share them. Certificate lookup and deletion also use the current user's My and
 * Root stores, matched by a hex thumbprint made from CKA_ID.
 */
using FidoKeyManager.Components;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.LibraryLoader;
using Pkcs11 = Net.Pkcs11Interop.HighLevelAPI;
using CommonT = Net.Pkcs11Interop.Common;

namespace FidoKeyManager.Pki
{
    public class RalnonoPki : IDisposable
    {
        /// <summary>
        /// Outcome codes published through LastError. SetLastError maps PKCS#11 return values onto
        /// None, PinIncorrect, PinLocked and CommandFailed; InitLibrary sets DllNotFound and
        /// GetTokenInfo sets DeviceNotFound.
        /// </summary>
        public enum RalnonoPkiError
        {
            None = 0,
            DllNotFound = 1,
            LoadFailed = 2,
            AlreadyInitialized = 3,
            DeviceNotFound = 4,
            ParameterError = 5,
            CommandFailed = 6,
            PinIncorrect = 7,
            PinLocked = 8,
            NoSlots = 9,
            InitFailed = 10
        }

        /// <summary>
        /// Static, so it holds the result of the most recent operation of any instance or static
        /// helper; read it right after the call of interest, because most methods reset it to None
        /// on entry.
        /// </summary>
        public static RalnonoPkiError LastError { get; private set; } = RalnonoPkiError.None;

        /// <summary>
        /// LoadCertificates compares this with CryptographicException.HResult to tell a wrong PFX
        /// password from other load failures; unchecked lets the high-bit HRESULT fit into a signed
        /// int.
        /// </summary>
        public readonly static int ERROR_INVALID_PASSWORD = unchecked((int)0x80070056);

        #region P/Invoke Structures
        /// <summary>
        /// Two one-byte fields with no padding, read inline from the native token info structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_VERSION
        {
            public byte Major;
            public byte Minor;

            /// <summary>
            /// Formats Major.Minor with the minor part zero-padded to two digits unless it is zero:
            /// Major 1, Minor 0 gives "1.0"; Major 1, Minor 5 gives "1.05"; Minor 100 or more gives
            /// "Invalid version".
            /// </summary>
            public override readonly string ToString()
            {
                if (Minor == 0)
                    return $"{Major}.{Minor}";
                else if (Minor <= 99)
                    return $"{Major}.{Minor:D2}";
                else
                    return "Invalid version";
            }
        }

        /// <summary>
        /// Input block for the vendor C_RALNONO_InitToken export. Sequential layout with Pack = 1
        /// means field order and sizes must match the native definition byte for byte; the nint
        /// fields carry pointers to unmanaged buffers that InitBlankToken allocates and frees
        /// around the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_RALNONO_TOKEN_INFO
        {
            public nint TokenLabel;
            public nint UserPINValue;

            public uint UserPINLen;
            public uint UserPINErrorLimit;
            public uint UserPINMaxLen;
            public uint UserPINMinLen;

            public nint SOPINValue;

            public uint SOPINLen;
            public uint SOPINErrorLimit;
            public uint SOPINMaxLen;
            public uint SOPINMinLen;
            public uint MaxRSAKeyPair;
            /// <summary>
            /// A single byte under Pack = 1, so MaxSecretKey follows it directly with no alignment
            /// gap.
            /// </summary>
            public byte IsClearCardEnabled;
            public uint MaxSecretKey;
            public nint CurrentSOPINValue;
            public uint CurrentSOPINLen;
        }

        /// <summary>
        /// Filled by the native C_GetTokenInfo through a ref parameter. The fixed-size ByValArray
        /// fields are byte buffers that GetLabel, GetSerialNumber and GetModel turn into strings;
        /// the counters are 32-bit uint, so this layout assumes a 32-bit native unsigned long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct CK_TOKEN_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ManufacturerId;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Model;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] SerialNumber;

            public uint Flags;

            public uint MaxSessionCount;
            public uint SessionCount;
            public uint MaxRwSessionCount;
            public uint RwSessionCount;
            public uint MaxPinLen;
            public uint MinPinLen;
            public uint TotalPublicMemory;
            public uint FreePublicMemory;
            public uint TotalPrivateMemory;
            public uint FreePrivateMemory;

            /// <summary>
            /// Each version is two inline bytes; GetTokenInfo tests HardwareVersion.Major to decide
            /// whether a CKR_TOKEN_NOT_RECOGNIZED reply still carries data.
            /// </summary>
            public CK_VERSION HardwareVersion;
            public CK_VERSION FirmwareVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] UtcTime;
        }
        #endregion

        #region Delegates

        /// <summary>
        /// Delegates for the native exports, all Cdecl. The serial number export fills a
        /// caller-supplied 16-byte buffer, the size GetSerialNumberInternal allocates; [Out] makes
        /// the marshaler copy the bytes back into the managed array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CommonT.CKR C_RALNONO_GetSerialNumberDelegate(
            uint slotID,
            [Out]
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 16)]
            byte[] pSerialNum);
        /// <summary>
        /// Takes the token info block by reference, so the native side reads the pointers, lengths
        /// and limits that InitBlankToken sets.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CommonT.CKR C_RALNONO_InitTokenDelegate(byte flag, uint slotID, ref CK_RALNONO_TOKEN_INFO ptokenInfo);
        /// <summary>
        /// Session-based exports take the raw native session handle from _nativeSessionHandle
        /// rather than the ISession, plus byte lengths that callers compute from UTF-8 encodings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CommonT.CKR C_RALNONO_SetTokenLabelDelegate(uint hSession, [In] byte[] pLabel, uint ulLabelLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CommonT.CKR C_RALNONO_UnblockUserPinDelegate(
            uint hSession,
            [In] byte[] pSOPIN,
            uint ulSOPINLen,
            [In] byte[] pNewUserPIN,
            uint ulNewUserPINLen);

        /// <summary>
        /// Declared here instead of going through Pkcs11Interop, so token info lands directly in
        /// the CK_TOKEN_INFO layout, including a partly filled block on error codes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate CommonT.CKR C_GetTokenInfoDelegate(uint slotID, ref CK_TOKEN_INFO ptokenInfo);

        /// <summary>
        /// Null until InitLibrary binds them; the instance methods return false on a null delegate,
        /// while the static helpers throw InvalidOperationException.
        /// </summary>
        private static C_RALNONO_SetTokenLabelDelegate? _setLabel = null;
        private static C_RALNONO_UnblockUserPinDelegate? _unblockUserPin = null;
        private static C_RALNONO_InitTokenDelegate? _initToken = null;
        private static C_GetTokenInfoDelegate? _getTokenInfo = null;
        private static C_RALNONO_GetSerialNumberDelegate? _getSerialNumber = null;
        #endregion

        /// <summary>
        /// One name serves both loads: Pkcs11Interop loads the module by this name, and
        /// GetModuleHandle then finds that already-loaded module by the same name to resolve the
        /// vendor exports.
        /// </summary>
        private const string _dllPath = "afdpkcs11.dll";

        private readonly Pkcs11.Pkcs11InteropFactories _factories = new Pkcs11.Pkcs11InteropFactories();
        /// <summary>
        /// Null when loading failed or after DeinitLibrary; Pkcs11LibraryReady tests this.
        /// </summary>
        Pkcs11.IPkcs11Library? _pkcs11Library = null;
        Pkcs11.ISession? _session = null;
        /// <summary>
        /// Raw ID of _session captured in OpenSession for the vendor exports; zero when no session
        /// is open or opening failed.
        /// </summary>
        uint _nativeSessionHandle = 0;
        bool _disposed = false;
        /// <summary>
        /// Set only by a successful Login; SetTokenLabel, UnblockUserPin, ChangeTokenPin,
        /// ImportCertificate and DeleteCertificate refuse to run while it is false. Logout and
        /// DeinitLibrary clear it.
        /// </summary>
        bool _authenticated = false;

        /// <summary>
        /// Throws instead of returning null, so code reaching Session must check SessionOpened
        /// first, as the certificate methods do.
        /// </summary>
        public Pkcs11.ISession Session => _session ?? throw new InvalidOperationException("Session is not opened");
        public bool Pkcs11LibraryReady => _pkcs11Library != null;
        public bool SessionOpened => _session != null;
        /// <summary>
        /// Remembers the last successful login so it can be replayed. A SlotId of ulong.MaxValue
        /// marks it invalid; the constructor starts there, and UpdateSlotId falls back to it when
        /// the serial is no longer present.
        /// </summary>
        public class LoginInfo
        {
            public ulong SlotId;
            public string SerialNumber;
            public string? EncryptedPin;
            public CommonT.CKU UserType;
            public bool IsValid { get => SlotId != ulong.MaxValue; }

            public LoginInfo()
            {
                SlotId = ulong.MaxValue;
                SerialNumber = string.Empty;
                EncryptedPin = string.Empty;
                UserType = CommonT.CKU.CKU_USER;
            }
            /// <summary>
            /// Re-resolves SlotId by matching SerialNumber against a fresh slot list, only while
            /// the record is valid. Casting to PSlot? makes FirstOrDefault return null instead of a
            /// default struct when nothing matches; -1L cast to ulong then becomes ulong.MaxValue
            /// and IsValid turns false. Example: serial stored for slot 3 and found on slot 7 after
            /// a reload gives SlotId 7; if absent, MaxValue.
            /// </summary>
            public bool UpdateSlotId(List<PSlot> pSlots)
            {
                if (IsValid)
                {
                    SlotId = (ulong)((long?)pSlots.Cast<PSlot?>().FirstOrDefault(x => x?.SerialNumber == SerialNumber)?.Slot.SlotId ?? -1L);
                }
                return IsValid;
            }
        }

        /// <summary>
        /// Replaced by a fresh instance on a failed login or on Logout without keepLoginInfo; kept
        /// across ReloadLibrary so Relogin can use it.
        /// </summary>
        LoginInfo _loginInfo = new LoginInfo();
        /// <summary>
        /// Cache built by EnumerateTokens; ReloadLibrary empties it so the next enumeration
        /// rebuilds it.
        /// </summary>
        List<PSlot> _slots = new List<PSlot>();

        /// <summary>
        /// A load failure is not thrown here; check Pkcs11LibraryReady or LastError (DllNotFound)
        /// after construction.
        /// </summary>
        public RalnonoPki()
        {
            InitLibrary();
        }

        /// <summary>
        /// Searches only slots with a token present; returns null if the library is not loaded or
        /// the token is gone, which OpenSession and Login treat as failure.
        /// </summary>
        private Pkcs11.ISlot? GetSlot(ulong slotId)
        {
            return _pkcs11Library?.GetSlotList(CommonT.SlotsType.WithTokenPresent).FirstOrDefault(x => x.SlotId == slotId);
        }

        /// <summary>
        /// Order matters: LoadPkcs11Library must succeed before GetModuleHandle, which only finds
        /// an already-loaded module. Any failure, including one missing export, unloads the
        /// library, sets DllNotFound and returns false.
        /// </summary>
        private bool InitLibrary()
        {
            try
            {
                LastError = RalnonoPkiError.None;
                _pkcs11Library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, _dllPath, CommonT.AppType.MultiThreaded);
                FreeLibrarySafeHandle module = PInvoke.GetModuleHandle(_dllPath);
                if (module == null || module.IsInvalid)
                    throw new InvalidOperationException($"Module not found: {_dllPath}");

                _setLabel = GetFunctionFromModule<C_RALNONO_SetTokenLabelDelegate>(module, "C_RALNONO_SetTokenLabel");
                _unblockUserPin = GetFunctionFromModule<C_RALNONO_UnblockUserPinDelegate>(module, "C_RALNONO_UnblockUserPIN");
                _initToken = GetFunctionFromModule<C_RALNONO_InitTokenDelegate>(module, "C_RALNONO_InitToken");
                _getTokenInfo = GetFunctionFromModule<C_GetTokenInfoDelegate>(module, "C_GetTokenInfo");
                _getSerialNumber = GetFunctionFromModule<C_RALNONO_GetSerialNumberDelegate>(module, "C_RALNONO_GetSerialNumber");
            }
            catch (Exception)
            {
                _pkcs11Library?.Dispose();
                _pkcs11Library = null;
                LastError = RalnonoPkiError.DllNotFound;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears authentication and closes the session before disposing the library that owns it.
        /// LoginInfo and the slot cache are left as they are.
        /// </summary>
        private void DeinitLibrary()
        {
            if (Pkcs11LibraryReady)
            {
                _authenticated = false;
                CloseSession();
                _pkcs11Library?.Dispose();
                _pkcs11Library = null;
            }
        }

        /// <summary>
        /// Resolves an export with GetProcAddress and wraps it in a delegate of type T; a null
        /// address throws, which InitLibrary's catch turns into DllNotFound.
        /// </summary>
        private static T GetFunctionFromModule<T>(FreeLibrarySafeHandle hModule, string functionName)
        {
            var fPtr = PInvoke.GetProcAddress(hModule, functionName);
            if (fPtr.IsNull)
                throw new InvalidOperationException("Function not found: " + functionName);
            return Marshal.GetDelegateForFunctionPointer<T>(fPtr);
        }

        /// <summary>
        /// Calls the native C_GetTokenInfo directly. Besides CKR_OK it accepts
        /// CKR_TOKEN_NOT_RECOGNIZED when a nonzero hardware major version shows the block was
        /// filled; then data is returned while LastError keeps CommandFailed from the internal
        /// mapping. Any other code, or an exception such as an unbound delegate, gives null and
        /// DeviceNotFound.
        /// </summary>
        public static CK_TOKEN_INFO? GetTokenInfo(Pkcs11.ISlot slot)
        {
            try
            {
                LastError = RalnonoPkiError.None;
                CommonT.CKR rv = GetTokenInfoInternal(slot.SlotId, out CK_TOKEN_INFO tokenInfo);
                if (rv == CommonT.CKR.CKR_OK)
                    return tokenInfo;
                else if (rv == CommonT.CKR.CKR_TOKEN_NOT_RECOGNIZED && tokenInfo.HardwareVersion.Major != 0)
                    return tokenInfo;
            }
            catch (Exception) { }
            LastError = RalnonoPkiError.DeviceNotFound;
            return null;
        }

        /// <summary>
        /// required because string contains many '0' bytes with GUI showing characters
        /// </summary>
        public static string GetLabel(CK_TOKEN_INFO tokenInfo) => Utils.BytesToString(tokenInfo.Label);
        /// <summary>
        /// Reads the 16-byte SerialNumber field of the token info, a different source from the
        /// vendor serial that GetSerialNumberInternal reads for slot matching.
        /// </summary>
        public static string GetSerialNumber(CK_TOKEN_INFO tokenInfo) => Utils.BytesToString(tokenInfo.SerialNumber);
        /// <summary>
        /// Uses CK_VERSION.ToString, so a minor value above 99 yields "Invalid version".
        /// </summary>
        public static string GetFirmwareVersion(CK_TOKEN_INFO tokenInfo) => tokenInfo.FirmwareVersion.ToString();
        public static string GetModel(CK_TOKEN_INFO tokenInfo) => Utils.BytesToString(tokenInfo.Model);

        /// <summary>
        /// Sends the label as UTF-8 through the vendor export on the raw session handle. Returns
        /// false without touching LastError when the export is missing or no login has succeeded.
        /// The length passed is the byte count, so "Café" sends 5 bytes, not 4.
        /// </summary>
        public bool SetTokenLabel(string label)
        {
            if (_setLabel == null)
                return false;
            if (!_authenticated)
                return false;

            byte[] bytes = Encoding.UTF8.GetBytes(label);
            LastError = RalnonoPkiError.None;
            SetLastError(_setLabel(_nativeSessionHandle, bytes, (uint)bytes.Length));
            return LastError == RalnonoPkiError.None;
        }

        /// <summary>
        /// Needs a logged-in session. Both PINs go as UTF-8 with their byte counts passed
        /// separately; SetLastError overwrites LastError with the mapped return code, which decides
        /// the result.
        /// </summary>
        public bool UnblockUserPin(string soPin, string newUserPin)
        {
            if (_unblockUserPin == null)
                return false;
            if (!_authenticated)
                return false;
            byte[] bytesSoPin = Encoding.UTF8.GetBytes(soPin);
            byte[] bytesNewUserPin = Encoding.UTF8.GetBytes(newUserPin);
            SetLastError(_unblockUserPin(_nativeSessionHandle, bytesSoPin, (uint)bytesSoPin.Length, bytesNewUserPin, (uint)bytesNewUserPin.Length));
            return LastError == RalnonoPkiError.None;
        }

        /// <summary>
        /// Reads into a zeroed 16-byte buffer and converts it to text whatever the return code is,
        /// so a failed read still produces a string from the buffer. EnumerateTokens drops slots
        /// whose serial comes out empty.
        /// </summary>
        private static CommonT.CKR GetSerialNumberInternal(uint slotId, out string serial)
        {
            serial = string.Empty;
            if (_getSerialNumber is null)
            {
                throw new InvalidOperationException("C_RALNONO_GetSerialNumberDelegate not initialized. Call GetFunctionFromModule(...) first.");
            }
            byte[] serialBytes = new byte[16];
            CommonT.CKR rv = _getSerialNumber(slotId, serialBytes);
            SetLastError(rv);
            serial = Utils.BytesToString(serialBytes);
            return rv;
        }
        /// <summary>
        /// Joins label and serial with an underscore, so "Token" and "ABC123" give "Token_ABC123";
        /// if the read fails, the label comes back unchanged and LastError holds the mapped
        /// failure.
        /// </summary>
        private static string AppendSerialNumber(ulong slotId, string label)
        {
            CommonT.CKR rv = GetSerialNumberInternal((uint)slotId, out string serial);
            SetLastError(rv);
            return rv == CommonT.CKR.CKR_OK ? string.Join('_', label, serial) : label;
        }

        /// <summary>
        /// Builds the vendor token info block and calls C_RALNONO_InitToken with flag 0. The
        /// unmanaged copies of label and PINs live only inside the using block, so the native call
        /// must finish there. The user PIN error limit is fixed at 8 while the SO limit comes from
        /// retryCount, and IsClearCardEnabled is always 1. Returns true only when the code maps to
        /// None.
        /// </summary>
        public static bool InitBlankToken(Pkcs11.ISlot slot, string tokenLabelIn, string userPinIn, string soPinIn, bool appendSerialNumber, uint retryCount,
            uint soPinMinLen, uint soPinMaxLen, uint userPinMinLen, uint userPinMaxLen, uint maxSecretKey, string? currentSoPinIn = null)
        {
            if (_initToken is null)
            {
                throw new InvalidOperationException("C_RALNONO_InitTokenDelegate not initialized. Call GetFunctionFromModule(...) first.");
            }

            CK_RALNONO_TOKEN_INFO tokenInfo = new CK_RALNONO_TOKEN_INFO();
            if (appendSerialNumber)
                tokenLabelIn = AppendSerialNumber(slot.SlotId, tokenLabelIn);
            // PadRight only lengthens: a label under 32 characters is filled with spaces to 32,
            // while a longer one, for example after appending a serial, keeps its full length.
            tokenLabelIn = tokenLabelIn.PadRight(32);

            using (HGlobalBuffer tokenLabel = tokenLabelIn.ToHGlobalPtr(33))
            using (HGlobalBuffer userPin = userPinIn.ToHGlobalPtr())
            using (HGlobalBuffer soPin = soPinIn.ToHGlobalPtr())
            using (HGlobalBuffer currentSoPin = currentSoPinIn.ToHGlobalPtr())
            {
                // Each pointer and length is set only when its buffer was produced; otherwise the
                // field keeps its zero default. Lengths come from string.Length, the count of
                // UTF-16 code units.
                if (tokenLabel != IntPtr.Zero)
                    tokenInfo.TokenLabel = tokenLabel;
                if (userPin != IntPtr.Zero)
                {
                    tokenInfo.UserPINValue = userPin;
                    tokenInfo.UserPINLen = (uint)userPinIn.Length;
                    tokenInfo.UserPINErrorLimit = 8;
                }
                if (soPin != IntPtr.Zero)
                {
                    tokenInfo.SOPINValue = soPin;
                    tokenInfo.SOPINLen = (uint)soPinIn.Length;
                    tokenInfo.SOPINErrorLimit = retryCount;
                }
                if (currentSoPin != IntPtr.Zero)
                {
                    tokenInfo.CurrentSOPINValue = currentSoPin;
                    // currentSoPinIn may be null; the ?? 0 keeps the length at zero in that case.
                    tokenInfo.CurrentSOPINLen = (uint)(currentSoPinIn?.Length ?? 0);
                }
                tokenInfo.SOPINMinLen= soPinMinLen;
                tokenInfo.SOPINMaxLen= soPinMaxLen;
                tokenInfo.UserPINMinLen = userPinMinLen;
                tokenInfo.UserPINMaxLen = userPinMaxLen;
                tokenInfo.MaxSecretKey = maxSecretKey;
                tokenInfo.IsClearCardEnabled = 1;

                SetLastError(_initToken(0, (uint)slot.SlotId, ref tokenInfo));
                return LastError == RalnonoPkiError.None;
            }
        }

        /// <summary>
        /// Zeroes the out structure before the call so fields the native side leaves untouched read
        /// as zero, which GetTokenInfo relies on when testing HardwareVersion.Major. The slot ID is
        /// narrowed to uint to match the delegate.
        /// </summary>
        private static CommonT.CKR GetTokenInfoInternal(ulong slotId, out CK_TOKEN_INFO tokenInfo)
        {
            if (_getTokenInfo is null)
            {
                throw new InvalidOperationException("C_GetTokenInfoDelegate not initialized. Call GetFunctionFromModule(...) first.");
            }
            tokenInfo = default;
            CommonT.CKR rv = _getTokenInfo((uint)slotId, ref tokenInfo);
            SetLastError(rv);
            return rv;
        }

        /// <summary>
        /// Gives the slot of the last login while a session is open, and ulong.MaxValue, the same
        /// invalid marker LoginInfo uses, when none is.
        /// </summary>
        public ulong SessionSlotId { get => _session is not null ? _loginInfo.SlotId : ulong.MaxValue; }

        /// <summary>
        /// Maps a PKCS#11 return code onto LastError. CKR_USER_ALREADY_LOGGED_IN counts as success,
        /// which lets Login return true for an already authenticated token; every unlisted code
        /// becomes CommandFailed.
        /// </summary>
        private static void SetLastError(CommonT.CKR rv)
        {
            switch (rv)
            {
                case CommonT.CKR.CKR_OK:
                case CommonT.CKR.CKR_USER_ALREADY_LOGGED_IN:
                    LastError = RalnonoPkiError.None; break;
                case CommonT.CKR.CKR_PIN_INCORRECT: LastError = RalnonoPkiError.PinIncorrect; break;
                case CommonT.CKR.CKR_PIN_LOCKED: LastError = RalnonoPkiError.PinLocked; break;

                default: LastError = RalnonoPkiError.CommandFailed; break;
            }
        }

        /// <summary>
        /// Replays the stored login by decrypting the saved PIN and calling Login with the stored
        /// slot and user type. Login checks SessionOpened, so after ReloadLibrary a session must be
        /// reopened first. Returns false when no valid login is stored.
        /// </summary>
        public bool Relogin()
        {
            if (_loginInfo.IsValid)
            {
                ulong slotId = _loginInfo.SlotId;
                string encryptedPin = _loginInfo.EncryptedPin ?? string.Empty;
                CommonT.CKU userType = _loginInfo.UserType;

                var pin = DataProtectionHelper.DecryptString(encryptedPin);
                return Login(slotId, pin, userType);
            }
            return false;
        }

        /// <summary>
        /// Logs in the already open session; the slot lookup only confirms the token is still
        /// present. On success it records slot, vendor serial, encrypted PIN and user type and sets
        /// _authenticated. A CKR_USER_ALREADY_LOGGED_IN failure returns true without refreshing
        /// that record or the flag; any other failure discards the stored LoginInfo.
        /// </summary>
        public bool Login(ulong slotId, string authPin, CommonT.CKU userType)
        {

            bool result = false;
            if (!Pkcs11LibraryReady)
                return result;

            if (!SessionOpened)
                return false;

            Pkcs11.ISlot? slot = GetSlot(slotId);
            if (slot is null)
                return false;

            try
            {
                LastError = RalnonoPkiError.None;
                Session.Login(userType, authPin);
                _loginInfo.SlotId = slotId;
                // Its return code is not checked, so a failed serial read still leaves the login
                // successful, with LastError set from the read.
                GetSerialNumberInternal((uint)slotId, out _loginInfo.SerialNumber);
                _loginInfo.EncryptedPin = DataProtectionHelper.EncryptString(authPin);
                _loginInfo.UserType = userType;
                _authenticated = true;
                
                result = true;
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                SetLastError(ex.RV);
                result = LastError == RalnonoPkiError.None;
                if (!result)
                    _loginInfo = new LoginInfo();
            }
            return result;
        }

        /// <summary>
        /// logout from session
        /// </summary>
        public void Logout(bool keepLoginInfo = false)
        {
            // If C_Logout throws, _authenticated keeps its value and LastError is CommandFailed.
            // LoginInfo is cleared unless keepLoginInfo is true, which preserves it for Relogin.
            try
            {
                LastError = RalnonoPkiError.None;
                _session?.Logout();
                _authenticated = false;
            }
            catch
            {
                LastError = RalnonoPkiError.CommandFailed;
            }
            if (!keepLoginInfo)
                _loginInfo = new LoginInfo();
        }
        public bool OpenSession(ulong slotId)
        {
            bool result = false;
            // Opens a read-write session on a present token with up to three attempts: retry goes
            // 3, 2, 1 as attempts fail and the loop ends at 0, leaving LastError mapped from the
            // last exception. On success the native session ID, narrowed to uint, is kept for the
            // vendor exports.
            int retry = 3;
            if (!Pkcs11LibraryReady)
                return result;
            Pkcs11.ISlot? slot = GetSlot(slotId);
            if (slot is null)
                return false;
            while (retry > 0)
            {
                try
                {
                    LastError = RalnonoPkiError.None;
                    _session = slot.OpenSession(CommonT.SessionType.ReadWrite);
                    _nativeSessionHandle = (uint)_session.GetSessionInfo().SessionId;
                    result = true;
                    break;
                }
                catch (CommonT.Pkcs11Exception ex)
                {
                    _nativeSessionHandle = 0;
                    SetLastError(ex.RV);
                    if (retry-- == 0)
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// close session
        /// </summary>
        public void CloseSession()
        {
            // The handle is zeroed before Dispose so no stale value remains even if Dispose
            // throws; _authenticated is cleared only by Logout and DeinitLibrary, not here.
            try
            {
                LastError = RalnonoPkiError.None;
                _nativeSessionHandle = 0;
                _session?.Dispose();
                _session = null;
            }
            catch
            {
                LastError = RalnonoPkiError.CommandFailed;
            }
        }

        // Retrieves X509Certificate2 from the token for a given certificate object handle.
        private X509Certificate2? GetCertificateFromToken(Pkcs11.IObjectHandle obj)
        {
            if (!SessionOpened)
                return null;
            // Reads CKA_VALUE, the DER encoding of the certificate; an empty or missing value
            // gives null and the attribute is disposed in the finally. The attribute read sits
            // outside the try, so a Pkcs11Exception from it reaches the caller.
            var valueAttribute = Session.GetAttributeValue(obj, new List<CommonT.CKA> { CommonT.CKA.CKA_VALUE })[0];
            try
            {
                var certDer = valueAttribute.GetValueAsByteArray();
                if (certDer != null && certDer.Length > 0)
                    return new X509Certificate2(certDer);
                return null;
            }
            finally { valueAttribute?.Dispose(); }
        }
        // Retrieves X509Certificate2 from the certificate store, falling back to the token.
        private X509Certificate2? GetCertificate(byte[] ckaId, Pkcs11.IObjectHandle obj)
        {
            // Uses the CKA_ID bytes as a thumbprint for the store search; the token value is
            // decoded only when neither My nor Root holds the certificate.
            X509Certificate2? cert = GetCertificateFromStore(ckaId);
            if (cert == null)
                cert = GetCertificateFromToken(obj);

            return cert;
        }

        /// <summary>
        /// Pairs a certificate with the CKA_ID linking its token objects; DeleteCertificate takes
        /// that ID to remove certificate, public key and private key together.
        /// </summary>
        public struct CertInfo
        {
            public byte[] CkaId;
            public X509Certificate2? Cert;
        }
        // Enumerates X509Certificate2 certificates from the token.
        public List<CertInfo> EnumerateCertificates()
        {
            // Finds every certificate object, skipping those without a CKA_ID or whose certificate
            // cannot be obtained. On a failure part-way, the certificates collected so far are
            // still returned, with LastError mapped from the PKCS#11 code or set to CommandFailed
            // for other exceptions, such as an undecodable value.
            var certList = new List<CertInfo>();
            if (!SessionOpened)
                return certList;
            // using disposes the search template once the method returns.
            using var templateCert = new DisposableList<Pkcs11.IObjectAttribute>
            {
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_CERTIFICATE)
            };
            try
            {
                LastError = RalnonoPkiError.None;
                var certObjs = Session.FindAllObjects(templateCert);
                foreach (var certObj in certObjs)
                {
                    // Retrieve CKA_ID
                    var idAttribute = Session.GetAttributeValue(certObj, new List<CommonT.CKA>
                    {
                        CommonT.CKA.CKA_ID
                    })[0];
                    try
                    {
                        byte[]? ckaId = idAttribute.GetValueAsByteArray();
                        if (ckaId is null || ckaId.Length == 0)
                            continue;

                        var cert = GetCertificate(ckaId, certObj);
                        if (cert == null)
                            continue;

                        certList.Add(new CertInfo { Cert = cert, CkaId = ckaId });
                    }
                    finally { idAttribute?.Dispose(); }
                }
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                SetLastError(ex.RV);
            }
            catch (Exception)
            {
                LastError = RalnonoPkiError.CommandFailed;
            }
            return certList;
        }
        /// <summary>
        /// change token pin
        /// </summary>
        public bool ChangeTokenPin(string currentPin, string newPin)
        {
            // Requires an open, logged-in session. On a PKCS#11 failure the stored encrypted PIN
            // keeps its old value; only Pkcs11Exception is caught here.
            if (!SessionOpened || !_authenticated)
                return false;

            try
            {
                LastError = RalnonoPkiError.None;
                Session.SetPin(currentPin, newPin);
                // The stored PIN follows the change, so Relogin after a reload uses the new one.
                _loginInfo.EncryptedPin = DataProtectionHelper.EncryptString(newPin);
                return true;
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                SetLastError(ex.RV);
                return false;
            }
        }
        /// <summary>
        /// Pairs a Pkcs11Interop slot with the vendor serial read for it, the value
        /// LoginInfo.UpdateSlotId matches against.
        /// </summary>
        public struct PSlot
        {
            public Pkcs11.ISlot Slot;
            public string SerialNumber;
        }
        /// <summary>
        /// Returns the cached _slots unless the ordered sequence of present slot IDs changed; the
        /// comparison is order-sensitive, so cached [1, 2] against present [2, 1] rebuilds. A
        /// rebuild reads each vendor serial and drops slots whose serial is empty. The cache itself
        /// is returned, so callers share it; a PKCS#11 failure returns a new empty list and leaves
        /// the cache unchanged.
        /// </summary>
        public List<PSlot> EnumerateTokens()
        {
            if (!Pkcs11LibraryReady)
                return new List<PSlot>();
            try
            {
                LastError = RalnonoPkiError.None;
                var slots = _pkcs11Library?.GetSlotList(CommonT.SlotsType.WithTokenPresent) ?? new List<Pkcs11.ISlot>();
                if (!(_slots.Select(x => x.Slot.SlotId).SequenceEqual(slots.Select(x => x.SlotId))))
                {
                    _slots = slots.Select(x =>
                    {
                        GetSerialNumberInternal((uint)x.SlotId, out string serial);
                        return new PSlot { Slot = x, SerialNumber = serial };
                    }).Where(x => x.SerialNumber != "").ToList();
                }
                return _slots;
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                SetLastError(ex.RV);
            }
            return new List<PSlot>();
        }
        /// <summary>
        /// Takes a snapshot of the store, filters it with Find and disposes every certificate of
        /// the snapshot; the caller keeps and owns only the returned filtered collection.
        /// </summary>
        static X509Certificate2Collection FindStoreCertificates(X509Store store, X509FindType type, object value, bool validOnly)
        {
            X509Certificate2Collection certs = store.Certificates;
            var col = certs.Find(type, value, validOnly);
            foreach (X509Certificate2 cert in certs)
                cert.Dispose();
            return col;
        }

        /// <summary>
        /// Receives the open store and the match found in it, or null when that store had none.
        /// </summary>
        delegate void CertStoreActionDelegate(X509Store store, X509Certificate2? cert);
        /// <summary>
        /// Searches the current user's My store, then Root, for a thumbprint equal to the hex form
        /// of ckaId; ImportCertificate builds CKA_ID from the thumbprint, so the two agree. The
        /// first store with a match ends the search, keeping its first hit and disposing the rest.
        /// The finally runs action for each store visited, with null where nothing matched, then
        /// closes it; an error in one store moves on to the next.
        /// </summary>
        private static void CertStoreAction(byte[] ckaId, OpenFlags flag, CertStoreActionDelegate action)
        {
            X509Certificate2? storeCert = null;
            StoreName[] storeNames = { StoreName.My, StoreName.Root };
            string thumbprintHex = Utils.BytesToHex(ckaId);
            
            foreach (var storeName in storeNames)
            {
                var store = new X509Store(storeName, StoreLocation.CurrentUser);
                try
                {
                    store.Open(flag);
                    var certs = FindStoreCertificates(store, X509FindType.FindByThumbprint, thumbprintHex, validOnly: false);
                    if (certs.Count == 0)
                        continue;

                    for (int i = 1; i < certs.Count; i++)
                        certs[i].Dispose();
                    storeCert = certs[0];
                    break;
                }
                catch (Exception) { continue; }
                finally
                {
                    action(store, storeCert);
                    store.Close();
                }
            }
        }
        private static X509Certificate2? GetCertificateFromStore(byte[] ckaId)
        {
            X509Certificate2? storeCert = null;

            try
            {
                // The callback fires once per visited store, so storeCert ends with the value from
                // the last store visited: the match if one was found, since the search stops
                // there, else null.
                CertStoreAction(ckaId, OpenFlags.ReadOnly, (store, cert) => storeCert = cert);
            }
            catch (CryptographicException) { }

            return storeCert;
        }

        private static void RemoveCertificateFromStore(byte[] ckaId)
        {
            try
            {
                // Removes the match from the store it was found in and disposes it; nothing
                // happens when no store holds the thumbprint.
                CertStoreAction(ckaId, OpenFlags.ReadWrite, (store, cert) =>
                {
                    if (cert != null)
                    {
                        store.Remove(cert);
                        cert.Dispose();
                    }
                });
            }
            catch (CryptographicException)
            { }
        }

        /// <summary>
        /// Checks CurrentUser Root by thumbprint and returns if the certificate is present; if that
        /// read-only check fails it still tries to install. The Add runs through
        /// Utils.BringToFront, and install errors are ignored, so callers cannot tell whether the
        /// root was added. Windows may ask the user to confirm additions to this store.
        /// </summary>
        private static void InstallRootIfNotExists(X509Certificate2 rootCert)
        {
            // Check if the root certificate is already installed
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    var foundCerts = FindStoreCertificates(store, X509FindType.FindByThumbprint, rootCert.Thumbprint, validOnly: false);
                    bool exists = foundCerts.Count > 0;
                    foreach (var c in foundCerts)
                        c.Dispose();
                    store.Close();
                    if (exists)
                        return; // Root already installed
                }
                catch (Exception)
                {
                    // If we cannot open or read the store, proceed with installation attempt
                }
            }

            // Attempt to install root
            var writableStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                writableStore.Open(OpenFlags.ReadWrite);
                Utils.BringToFront(() => writableStore.Add(rootCert));
                writableStore.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                writableStore?.Dispose();
            }
        }

        private static void SetPrivateKeyExportPolicy(CngKey key)
        {
            // Rewrites the CNG key's Export Policy so ExportParameters(true) in ImportCertificate
            // can return private values. AllowExport | AllowPlaintextExport is 1 | 2 = 3, stored
            // as the four bytes of an int in machine byte order. A failure throws
            // CryptographicException, which ImportCertificate reports as CommandFailed.
            byte[] policyBytes = BitConverter.GetBytes((int)(CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport));
            key.SetProperty(new CngProperty("Export Policy", policyBytes, CngPropertyOptions.None));
        }

        /// <summary>
        /// Returns the bit length of the modulus, ignoring leading zero bytes.
        /// </summary>
        private static ulong GetModulusBits(RSAParameters parameters)
        {
            if (parameters.Modulus == null || parameters.Modulus.Length == 0)
                throw new ArgumentException("RSAParameters.Modulus is null or empty.", nameof(parameters));

            // Counts whole bytes after leading zeros and multiplies by 8, so the result is a
            // multiple of 8: a 257-byte modulus starting with one zero byte gives 256 * 8 = 2048.
            // Bits inside the top byte are not inspected, so a top byte of 0x01 still counts as 8
            // bits.
            int leading = 0;
            while (leading < parameters.Modulus.Length && parameters.Modulus[leading] == 0)
                leading++;

            int actualBytes = parameters.Modulus.Length - leading;
            if (actualBytes <= 0)
                throw new ArgumentException("Modulus contains only zero bytes.", nameof(parameters));

            return (ulong)(actualBytes * 8);
        }

        /// <summary>
        /// Builds the RSA public key object from exponent and modulus, with the CKA_ID and label
        /// shared with the certificate and private key; CKA_TOKEN true makes it a persistent token
        /// object rather than a session object.
        /// </summary>
        private static DisposableList<Pkcs11.IObjectAttribute> CreateRsaPublicKeyTemplate(Pkcs11.Factories.IObjectAttributeFactory factory,
            byte[] ckaId, string label, RSAParameters rsaParams)
        {
            return new DisposableList<Pkcs11.IObjectAttribute>
            {
                factory.Create(CommonT.CKA.CKA_ID, ckaId),
                factory.Create(CommonT.CKA.CKA_PUBLIC_EXPONENT, rsaParams.Exponent),
                factory.Create(CommonT.CKA.CKA_MODULUS, rsaParams.Modulus),
                factory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PUBLIC_KEY),
                factory.Create(CommonT.CKA.CKA_KEY_TYPE, CommonT.CKK.CKK_RSA),
                factory.Create(CommonT.CKA.CKA_LABEL, label),
                factory.Create(CommonT.CKA.CKA_TOKEN, true),
                factory.Create(CommonT.CKA.CKA_ENCRYPT, true),
                factory.Create(CommonT.CKA.CKA_VERIFY, true),
                factory.Create(CommonT.CKA.CKA_WRAP, true),
                factory.Create(CommonT.CKA.CKA_VERIFY_RECOVER, true)
            };
        }

        /// <summary>
        /// Supplies the full CRT form: P and Q as the primes, DP and DQ as the exponents, InverseQ
        /// as the coefficient. CKA_PRIVATE true keeps the object accessible only after login.
        /// GetModulusBits throws on an empty modulus, which ImportCertificate catches.
        /// </summary>
        private static DisposableList<Pkcs11.IObjectAttribute> CreateRsaPrivateKeyTemplate(Pkcs11.Factories.IObjectAttributeFactory factory,
            byte[] ckaId, string label, RSAParameters rsaParams)
        {
            return new DisposableList<Pkcs11.IObjectAttribute>
            {
                factory.Create(CommonT.CKA.CKA_PUBLIC_EXPONENT, rsaParams.Exponent),
                factory.Create(CommonT.CKA.CKA_MODULUS, rsaParams.Modulus),
                factory.Create(CommonT.CKA.CKA_MODULUS_BITS, GetModulusBits(rsaParams)),
                factory.Create(CommonT.CKA.CKA_PRIME_1, rsaParams.P),
                factory.Create(CommonT.CKA.CKA_PRIME_2, rsaParams.Q),
                factory.Create(CommonT.CKA.CKA_COEFFICIENT, rsaParams.InverseQ),
                factory.Create(CommonT.CKA.CKA_PRIVATE_EXPONENT, rsaParams.D),
                factory.Create(CommonT.CKA.CKA_EXPONENT_1, rsaParams.DP),
                factory.Create(CommonT.CKA.CKA_EXPONENT_2, rsaParams.DQ),
                factory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PRIVATE_KEY),
                factory.Create(CommonT.CKA.CKA_KEY_TYPE, CommonT.CKK.CKK_RSA),
                factory.Create(CommonT.CKA.CKA_TOKEN, true),
                factory.Create(CommonT.CKA.CKA_DECRYPT, true),
                factory.Create(CommonT.CKA.CKA_SIGN, true),
                factory.Create(CommonT.CKA.CKA_UNWRAP, true),
                factory.Create(CommonT.CKA.CKA_PRIVATE, true),
                factory.Create(CommonT.CKA.CKA_SIGN_RECOVER, true),
                factory.Create(CommonT.CKA.CKA_ID, ckaId),
                factory.Create(CommonT.CKA.CKA_LABEL, label)
            };
        }

        private static DisposableList<Pkcs11.IObjectAttribute> CreateEccPublicKeyTemplate(Pkcs11.Factories.IObjectAttributeFactory factory,
            byte[] ckaId, string label, ECParameters ecParams)
        {
            // Curve parameters come from EcParamConverter via the curve OID. The point is 0x04,
            // then X, then Y; for P-256 with 32-byte coordinates that is 1 + 32 + 32 = 65 bytes. A
            // missing or empty coordinate yields an empty template.
            byte[] ecParamsBytes = EcParamConverter.GetNistCurveNameBytes(ecParams.Curve.Oid);

            // Use the raw uncompressed point directly without further encoding.
            byte[]? qX = ecParams.Q.X;
            byte[]? qY = ecParams.Q.Y;
            if (qX == null || qY == null || qX.Length == 0 || qY.Length == 0)
            {
                return new DisposableList<Pkcs11.IObjectAttribute>();
            }
            byte[] uncompressed = new byte[1 + qX.Length + qY.Length];
            uncompressed[0] = 0x04; // 0x04 means uncompressed
            Buffer.BlockCopy(qX, 0, uncompressed, 1, qX.Length);
            Buffer.BlockCopy(qY, 0, uncompressed, 1 + qX.Length, qY.Length);

            return new DisposableList<Pkcs11.IObjectAttribute>
            {
                factory.Create(CommonT.CKA.CKA_ID, ckaId),
                factory.Create(CommonT.CKA.CKA_EC_PARAMS, ecParamsBytes),
                factory.Create(CommonT.CKA.CKA_EC_POINT, uncompressed),
                factory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PUBLIC_KEY),
                factory.Create(CommonT.CKA.CKA_KEY_TYPE, CommonT.CKK.CKK_EC),
                factory.Create(CommonT.CKA.CKA_LABEL, label),
                factory.Create(CommonT.CKA.CKA_TOKEN, true),
                factory.Create(CommonT.CKA.CKA_ENCRYPT, true),
                factory.Create(CommonT.CKA.CKA_VERIFY, true),
                factory.Create(CommonT.CKA.CKA_WRAP, true),
                factory.Create(CommonT.CKA.CKA_VERIFY_RECOVER, true)
            };
        }

        private static DisposableList<Pkcs11.IObjectAttribute> CreateEccPrivateKeyTemplate(Pkcs11.Factories.IObjectAttributeFactory factory,
            byte[] ckaId, string label, ECParameters ecParams)
        {
            // Stores the private scalar D as CKA_VALUE with the same curve parameters as the
            // public key; an empty D yields an empty template.
            byte[] ecParamsBytes = EcParamConverter.GetNistCurveNameBytes(ecParams.Curve.Oid);
            byte[]? dBytes = ecParams.D;
            if (dBytes == null || dBytes.Length == 0)
            {
                return new DisposableList<Pkcs11.IObjectAttribute>();
            }
            return new DisposableList<Pkcs11.IObjectAttribute>
            {
                factory.Create(CommonT.CKA.CKA_EC_PARAMS, ecParamsBytes),
                factory.Create(CommonT.CKA.CKA_VALUE, dBytes),
                factory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PRIVATE_KEY),
                factory.Create(CommonT.CKA.CKA_KEY_TYPE, CommonT.CKK.CKK_EC),
                factory.Create(CommonT.CKA.CKA_TOKEN, true),
                factory.Create(CommonT.CKA.CKA_DECRYPT, true),
                factory.Create(CommonT.CKA.CKA_SIGN, true),
                factory.Create(CommonT.CKA.CKA_UNWRAP, true),
                factory.Create(CommonT.CKA.CKA_PRIVATE, true),
                factory.Create(CommonT.CKA.CKA_SIGN_RECOVER, true),
                factory.Create(CommonT.CKA.CKA_ID, ckaId),
                factory.Create(CommonT.CKA.CKA_LABEL, label)
            };
        }

        // Converts a big-endian byte array into a DER encoded INTEGER.
        private static byte[] ToDerInteger(ReadOnlySpan<byte> bigEndianBytes)
        {
            // WriteInteger takes the bytes as the integer's content, so serial bytes 01 23 become
            // 02 02 01 23: tag, length, content. CKA_SERIAL_NUMBER holds this DER form.
            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteInteger(bigEndianBytes);
            return writer.Encode();
        }

        private static DisposableList<Pkcs11.IObjectAttribute> CreateCertificateTemplate(Pkcs11.Factories.IObjectAttributeFactory factory,
            byte[] ckaId, string label, X509Certificate2 cert)
        {
            // The template carries raw DER subject, issuer and full certificate, the DER serial,
            // and the CKA_ID shared with the key objects so all three can be found and deleted
            // together.
            byte[] derSerial = ToDerInteger(cert.SerialNumberBytes.Span);

            return new DisposableList<Pkcs11.IObjectAttribute>
            {
                factory.Create(CommonT.CKA.CKA_SUBJECT, cert.SubjectName.RawData),
                factory.Create(CommonT.CKA.CKA_ISSUER, cert.IssuerName.RawData),
                factory.Create(CommonT.CKA.CKA_VALUE, cert.RawData),
                factory.Create(CommonT.CKA.CKA_ID, ckaId),
                factory.Create(CommonT.CKA.CKA_SERIAL_NUMBER, derSerial),
                factory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_CERTIFICATE),
                factory.Create(CommonT.CKA.CKA_CERTIFICATE_TYPE, CommonT.CKC.CKC_X_509),
                factory.Create(CommonT.CKA.CKA_LABEL, label),
                factory.Create(CommonT.CKA.CKA_TOKEN, true)
            };
        }

        /// <summary>
        /// just opens certificate file without container
        /// </summary>
        public static DisposableList<KeyX509Certificates> LoadCertificates(string pfxPath, string pfxPassword)
        {
            try
            {
                LastError = RalnonoPkiError.None;
                return KeyImportManager.LoadCertificates(pfxPath, pfxPassword);
            }
            catch (CryptographicException ex)
            {
                // A wrong PFX password arrives as CryptographicException with
                // ERROR_INVALID_PASSWORD's HResult and becomes PinIncorrect; any other
                // CryptographicException becomes CommandFailed. Both return an empty list, and
                // other exception types propagate.
                LastError = ex.HResult == ERROR_INVALID_PASSWORD ? RalnonoPkiError.PinIncorrect : RalnonoPkiError.CommandFailed;
                return new DisposableList<KeyX509Certificates>();
            }
        }
        /// <summary>
        /// Import certificates into the token.
        /// </summary>
        public List<CertInfo> ImportCertificate(DisposableList<KeyX509Certificates> certs)
        {
            // The CA certificates of each entry go into the Root store before its own objects are
            // created. The first failure stops the loop, but objects already created on the token
            // stay there, earlier imports remain in the returned list, and LastError reflects that
            // failure.
            var certList = new List<CertInfo>();
            if (!SessionOpened || !_authenticated)
                return certList;
            LastError = RalnonoPkiError.None;
            foreach (var kCert in certs)
            {
                // install CA certificates into the root store
                foreach (X509Certificate2 caCert in kCert.caCertificates)
                {
                    InstallRootIfNotExists(caCert);
                }

                // Templates start empty so the finally can always dispose them, even when an entry
                // is skipped with continue or fails before they are built.
                DisposableList<Pkcs11.IObjectAttribute> templatePubKey = new();
                DisposableList<Pkcs11.IObjectAttribute> templatePrivKey = new();
                DisposableList<Pkcs11.IObjectAttribute> templateCert = new();
                try
                {
                    X509Certificate2 x509 = kCert.certificate;

                    // fetch some values
                    byte[] ckaId = Utils.HexToBytes(x509.Thumbprint);
                    // An empty friendly name falls back to the subject's simple name.
                    string label = x509.FriendlyName.Length == 0 ? x509.GetNameInfo(X509NameType.SimpleName, false) : x509.FriendlyName;
                    Pkcs11.Factories.IObjectAttributeFactory objAttFactory = Session.Factories.ObjectAttributeFactory;
                    templateCert = CreateCertificateTemplate(objAttFactory, ckaId, label, x509);

                    // import public/private key
                    var pubKey = x509.GetRSAPublicKey() ?? (object?)x509.GetECDsaPublicKey();
                    if (pubKey is RSA)
                    {
                        RSA? privKey = x509.GetRSAPrivateKey();
                        // An entry without a private key is skipped: nothing is added for it and
                        // no error is set.
                        if (privKey == null)
                            continue;
                        // The cast requires a CNG-backed key; any other implementation throws
                        // InvalidCastException, which ends the import with CommandFailed.
                        SetPrivateKeyExportPolicy(((RSACng)privKey).Key);
                        var rsaParams = privKey.ExportParameters(true);
                        templatePrivKey = CreateRsaPrivateKeyTemplate(objAttFactory, ckaId, label, rsaParams);
                        templatePubKey = CreateRsaPublicKeyTemplate(objAttFactory, ckaId, label, rsaParams);
                    }
                    else if (pubKey is ECDsa)
                    {
                        ECDsa? privKey = x509.GetECDsaPrivateKey();
                        if (privKey == null)
                            continue;
                        SetPrivateKeyExportPolicy(((ECDsaCng)privKey).Key);

                        var ecParams = privKey.ExportParameters(true);

                        templatePrivKey = CreateEccPrivateKeyTemplate(objAttFactory, ckaId, label, ecParams);
                        templatePubKey = CreateEccPublicKeyTemplate(objAttFactory, ckaId, label, ecParams);
                    }

                    // Objects are created in the order public key, private key, certificate; the
                    // certificate handle is used to read the certificate back, store copy first,
                    // for the returned list.
                    Session.CreateObject(templatePubKey);
                    Session.CreateObject(templatePrivKey);
                    Pkcs11.IObjectHandle certObj = Session.CreateObject(templateCert);
                    var pCert = GetCertificate(ckaId, certObj);
                    if (pCert != null)
                        certList.Add(new CertInfo { CkaId = ckaId, Cert = pCert });
                    continue;
                }
                catch (CommonT.Pkcs11Exception ex)
                {
                    SetLastError(ex.RV);
                    // A PKCS#11 failure ends the whole import, not only this entry.
                    break;
                }
                catch (Exception)
                {
                    LastError = RalnonoPkiError.CommandFailed;
                    break;
                }
                finally
                {
                    templatePubKey.Dispose();
                    templatePrivKey.Dispose();
                    templateCert.Dispose();
                }
            }
            return certList;
        }

        /// <summary>
        /// Delete certificates from the token.
        /// </summary>
        public bool DeleteCertificate(byte[] ckaId)
        {
            // Removes token objects matching CKA_ID in three independent passes: certificates,
            // public keys, private keys. A failing pass sets result to false and LastError, but
            // later passes still run, so LastError holds the last failure.
            bool result = true;
            // Without a logged-in session it returns false and leaves LastError unchanged.
            if (!SessionOpened || !_authenticated)
                return false;
            LastError = RalnonoPkiError.None;
            using var templateCert = new DisposableList<Pkcs11.IObjectAttribute>
            {
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_CERTIFICATE),
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_ID, ckaId)
            };
            try
            {
                var certificateObjectList = Session.FindAllObjects(templateCert);
                // Runs only after the certificate search succeeded, so a failed search also leaves
                // the store copy in place.
                RemoveCertificateFromStore(ckaId);
                foreach (var certificateObject in certificateObjectList)
                {
                    Session.DestroyObject(certificateObject);
                }
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                result = false;
                SetLastError(ex.RV);
            }
            using var templatePub = new DisposableList<Pkcs11.IObjectAttribute>
            {
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PUBLIC_KEY),
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_ID, ckaId)
            };
            try
            {
                var publicKeyObjectList = Session.FindAllObjects(templatePub);
                foreach (var publicKeyObject in publicKeyObjectList)
                {
                    Session.DestroyObject(publicKeyObject);
                }
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                result = false;
                SetLastError(ex.RV);
            }
            using var templatePriv = new DisposableList<Pkcs11.IObjectAttribute>
            {
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_CLASS, CommonT.CKO.CKO_PRIVATE_KEY),
                Session.Factories.ObjectAttributeFactory.Create(CommonT.CKA.CKA_ID, ckaId)
            };
            try
            {
                var privateKeyObjectList = Session.FindAllObjects(templatePriv);
                foreach (var privateKeyObject in privateKeyObjectList)
                {
                    Session.DestroyObject(privateKeyObject);
                }
            }
            catch (CommonT.Pkcs11Exception ex)
            {
                result = false;
                SetLastError(ex.RV);
            }
            return result;
        }

        /// <summary>
        /// to deal with clear card
        /// </summary>
        public void ReloadLibrary()
        {
            // Closes the session and unloads the library while keeping LoginInfo, then loads
            // again. After a successful load the slot cache is emptied so EnumerateTokens rebuilds
            // it, and the stored login is pointed at the slot with the matching serial. No session
            // exists afterward, so callers must OpenSession and then Relogin.
            DeinitLibrary();
            if (InitLibrary())
            {
                _slots = new List<PSlot>();
                _loginInfo.UpdateSlotId(EnumerateTokens()); // deinit, init will change the slot id absolutely randomly
            }
        }

        /// <summary>
        /// Dispose the library and clean up unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once; the first runs DeinitLibrary to close the session and
            // unload the library. The static delegates stay bound.
            if (_disposed)
                return;
            _disposed = true;
            DeinitLibrary();
            GC.SuppressFinalize(this);
        }
    }
}
