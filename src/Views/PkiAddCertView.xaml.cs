/*
 * Code-behind for PkiAddCertView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiAddCertView : UserControl
{
    public PkiAddCertView() => InitializeComponent();
}
