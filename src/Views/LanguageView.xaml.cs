using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FidoKeyManager.Views;

public partial class LanguageView : UserControl
{
    public LanguageView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Toggle ComboBox dropdown when clicking it; clicking again collapses it.
    /// </summary>
    public void ComboBox_PreviewMouseDown(object sender, MouseEventArgs e)
    {
        // Marking the event handled keeps the ComboBox's own mouse handling from undoing the
        // toggle. A click on an item of the open list passes through, so the item is picked.
        if (sender is ComboBox comboBox && ItemsControl.ContainerFromElement(comboBox, (DependencyObject)e.OriginalSource) == null)
        {
            comboBox.IsDropDownOpen = !comboBox.IsDropDownOpen;
            e.Handled = true;
        }
    }
}
