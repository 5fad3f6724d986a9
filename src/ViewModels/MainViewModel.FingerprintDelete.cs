/*
 * Deletes the fingerprints checked in FpList from the connected key. The save handler switches to
 * the target page, then on a background task asks the device for a touch, deletes each checked
 * entry, and removes it from FpList under _fpListLock, keeping the stored count and the count
 * label in step. The save button is enabled only while at least one entry is checked, and cancel
 * returns to the previous page.
 */
using System.Linq;
using FidoKeyManager.Fido;
using FidoKeyManager.Models;
using FidoKeyManager.Properties;
using Windows.Win32.Foundation;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel
    {
        private void FingerprintDeleteSaveHandler(object param)
        {
            ToTargetPage();
            RunTask(() =>
            {
                Busy = true;

                var status = RunDevice(() =>
                {
                    SetTouchPrompt(TouchPrompt.TouchOnce);
                    WIN32_ERROR r;
                    // The touch request uses AuthenticatorSelectDevice when Fido2Pre is set and
                    // AuthenticatorSelection otherwise. If it fails, nothing is deleted and its
                    // error becomes the result.
                    if (_ctap2.Fido2Pre)
                    {
                        r = _ctap2.AuthenticatorSelectDevice();
                    }
                    else
                    {
                        r = _ctap2.AuthenticatorSelection();
                    }

                    if (r == WIN32_ERROR.NO_ERROR)
                    {
                        // Walking backward lets RemoveAt(i) run without shifting the indices still
                        // to be visited. Going forward, removing index 1 of three items would move
                        // the third item to index 1, and the loop would skip it.
                        for (var i = FpList.Count - 1; i >= 0; i--) // The last index is FpList.Count - 1
                        {
                            var item = FpList[i];

                            if (item.IsChecked)
                            {
                                r = DeleteFpItem(item);
                                // The first failed deletion stops the loop. Entries removed before
                                // it stay removed, and its error reaches the failure message
                                // below.
                                if (r != WIN32_ERROR.NO_ERROR) break;
                                lock (_fpListLock)
                                {
                                    FpList.RemoveAt(i);
                                    _existingFingerprintsCount = (uint)FpList.Count;
                                    OnPropertyChanged(nameof(FingerprintCountInfo));
                                }
                            }
                        }
                    }

                    return r;
                }, CurrentDevicePath);

                Busy = false;

                if (status == WIN32_ERROR.NO_ERROR)
                {
                    lock (_fpListLock)
                    {
                        // The header box is recomputed from what remains: false when the list is
                        // now empty, true only if every remaining entry is still checked.
                        SelectAllFpItems = FpList.Count > 0 && FpList.All(x => x.IsChecked);
                    }
                }
                else
                {
                    MessageBox(Resources.Delete, Resources.FingerprintDeletionFailed, showIcon: true, result: false);
                }
            });
        }

        public Components.RelayCommand<object> FingerprintDeleteSaveButtonCommand =>
            _fingerprintDeleteSaveButtonCommand ??= new Components.RelayCommand<object>(FingerprintDeleteSaveHandler,
                _ =>
                {
                    lock (_fpListLock)
                    {
                        return FpList.Any(p => p.IsChecked);
                    }
                });

        public Components.RelayCommand<object> FingerprintDeleteCancelButtonCommand => _fingerprintDeleteCancelButtonCommand ??=
            new Components.RelayCommand<object>(_ => ToLastPage());
    }
}
