/*
 * Code-behind user control; its constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace FidoKeyManager.Views;

public partial class KeySlotView : UserControl
{
    public KeySlotView() => InitializeComponent();
}
