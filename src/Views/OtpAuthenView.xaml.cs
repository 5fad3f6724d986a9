/*
 * Code-behind for OtpAuthenView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpAuthenView : UserControl
{
    public OtpAuthenView() => InitializeComponent();
}
