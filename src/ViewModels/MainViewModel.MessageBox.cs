/*
 * Shows an in-window message dialog. MessageBox fills MessageBoxData and raises ShowMessageBox,
 * and the OK and Cancel commands hide the dialog and pass a boolean result to the stored callback.
 */
using System;
using Windows.Win32.Foundation;
using FidoKeyManager.Components;
using FidoKeyManager.Properties;

namespace FidoKeyManager.ViewModels
{
    public partial class MainViewModel
    {
        public bool ShowMessageBox
        {
            get => _showMessageBox;
            set
            {
                _showMessageBox = value;
                OnPropertyChanged();
            }
        }

        public bool ShowResultIcon
        {
            get => _showResultIcon;
            set
            {
                _showResultIcon = value;
                OnPropertyChanged();
            }
        }

        public void MessageBox(string title, string message, string? ok = null, string? cancel = null, bool? showIcon = null, bool? result = null, Action<bool>? callback = null)
        {
            MessageBoxData.Title = title;
            MessageBoxData.Message = message;
            // Result keeps the caller's value until a button is pressed. With one button, OK
            // passes it on unchanged, so MessageBox(..., result: true) gives the callback true.
            MessageBoxData.Result = result ?? false;
            MessageBoxData.Ok = ok ?? Resources.OK;
            // A null Cancel marks a one-button dialog, and the OK command checks for this before
            // setting Result.
            MessageBoxData.Cancel = cancel;
            MessageBoxData.Callback = callback;
            ShowMessageBox = true;
            ShowResultIcon = showIcon ?? true;
        }

        public RelayCommand<object> MessageBoxCancelButtonCommand => _messageBoxCancelButtonCommand ??= new RelayCommand<object>(_ =>
        {
            ShowMessageBox = false;

            MessageBoxData.Result = false;
            MessageBoxData.Callback?.Invoke(MessageBoxData.Result);
        });

        public RelayCommand<object> MessageBoxOkButtonCommand => _messageBoxOkButtonCommand ??= new RelayCommand<object>(_ =>
        {
            ShowMessageBox = false;
            // Only a two-button dialog turns OK into true, while Cancel always reports false.
            if (MessageBoxData.Cancel != null) MessageBoxData.Result = true;
            MessageBoxData.Callback?.Invoke(MessageBoxData.Result);
        });
    }
}
