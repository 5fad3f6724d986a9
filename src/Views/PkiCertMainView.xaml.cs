/*
 * Code-behind for PkiCertMainView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiCertMainView : UserControl
{
    public PkiCertMainView() => InitializeComponent();
}
