/*
 * Code-behind for PkiInitializationMainView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiInitializationMainView : UserControl
{
    public PkiInitializationMainView() => InitializeComponent();
}
