/*
 * Code-behind for PkiCertDeleteView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiCertDeleteView : UserControl
{
    public PkiCertDeleteView() => InitializeComponent();
}
