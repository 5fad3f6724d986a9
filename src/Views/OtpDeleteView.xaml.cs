/*
 * Code-behind for OtpDeleteView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpDeleteView : UserControl
{
    public OtpDeleteView() => InitializeComponent();
}
