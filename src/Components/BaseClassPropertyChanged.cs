/*
 * Base for bindable classes: OnPropertyChanged raises PropertyChanged with the calling member's
 * name by default and does nothing when the name is empty.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FidoKeyManager.Components;

public class BaseClassPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        if (!string.IsNullOrEmpty(propertyName))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
