/*
 * Code-behind for ApplicationView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class ApplicationView : UserControl
{
    public ApplicationView() => InitializeComponent();
}
