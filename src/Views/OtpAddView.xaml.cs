/*
 * Code-behind for OtpAddView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpAddView : UserControl
{
    public OtpAddView() => InitializeComponent();
}
