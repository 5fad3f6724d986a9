/*
 * Code-behind for PkiSettingsLabelView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiSettingsLabelView : UserControl
{
    public PkiSettingsLabelView() => InitializeComponent();
}
