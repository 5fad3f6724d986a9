/*
 * Code-behind for OtpResetView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpResetView : UserControl
{
    public OtpResetView() => InitializeComponent();
}
