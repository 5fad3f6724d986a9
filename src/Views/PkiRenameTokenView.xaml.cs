/*
 * Code-behind for PkiRenameTokenView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiRenameTokenView : UserControl
{
    public PkiRenameTokenView() => InitializeComponent();
}
