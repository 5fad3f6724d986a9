/*
 * Code-behind for PkiInitializeTokenView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiInitializeTokenView : UserControl
{
    public PkiInitializeTokenView() => InitializeComponent();
}
