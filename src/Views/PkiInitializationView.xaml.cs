/*
 * Code-behind for PkiInitializationView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiInitializationView : UserControl
{
    public PkiInitializationView() => InitializeComponent();
}
