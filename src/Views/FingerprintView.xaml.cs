/*
 * Code-behind for FingerprintView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class FingerprintView : UserControl
{
    public FingerprintView() => InitializeComponent();
}
