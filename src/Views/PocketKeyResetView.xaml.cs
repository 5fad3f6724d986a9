/*
 * Code-behind for a WPF user control; the constructor just loads its XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class PocketKeyResetView : UserControl
{
    public PocketKeyResetView() => InitializeComponent();
}
