/*
 * Code-behind for FingerprintRegistrationView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class FingerprintRegistrationView : UserControl
{
    public FingerprintRegistrationView() => InitializeComponent();
}
