/*
 * Code-behind for PkiChangeTokenPinView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiChangeTokenPinView : UserControl
{
    public PkiChangeTokenPinView() => InitializeComponent();
}
