/*
 * Code-behind for KeySlotDeleteView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class KeySlotDeleteView : UserControl
{
    public KeySlotDeleteView() => InitializeComponent();
}
