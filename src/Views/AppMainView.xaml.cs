/*
 * Code-behind for AppMainView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class AppMainView : UserControl
{
    public AppMainView() => InitializeComponent();
}
