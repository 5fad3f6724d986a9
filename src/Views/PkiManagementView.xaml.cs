/*
 * Code-behind for PkiManagementView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiManagementView : UserControl
{
    public PkiManagementView() => InitializeComponent();
}
