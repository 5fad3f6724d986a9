/*
 * Code-behind for OtpMainView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpMainView : UserControl
{
    public OtpMainView() => InitializeComponent();
}
