/*
 * Code-behind for PkiSettingsSoPinView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PkiSettingsSoPinView : UserControl
{
    public PkiSettingsSoPinView() => InitializeComponent();
}
