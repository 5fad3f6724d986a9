/*
 * Code-behind for AboutView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();
}
