/*
 * Code-behind for OtpChangePinView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpChangePinView : UserControl
{
    public OtpChangePinView() => InitializeComponent();
}
