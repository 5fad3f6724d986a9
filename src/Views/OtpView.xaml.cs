/*
 * Code-behind for OtpView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpView : UserControl
{
    public OtpView() => InitializeComponent();
}
