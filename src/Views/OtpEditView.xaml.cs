/*
 * Code-behind for OtpEditView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class OtpEditView : UserControl
{
    public OtpEditView() => InitializeComponent();
}
