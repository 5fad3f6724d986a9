/*
 * Code-behind for KeySlotMainView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class KeySlotMainView : UserControl
{
    public KeySlotMainView() => InitializeComponent();
}
