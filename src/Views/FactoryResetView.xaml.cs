/*
 * Code-behind for FactoryResetView; it only loads the content from XAML.
 */
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class FactoryResetView : UserControl
{
    public FactoryResetView() => InitializeComponent();
}
