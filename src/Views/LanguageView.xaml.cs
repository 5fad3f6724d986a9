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
        // toggle.
        if (sender is ComboBox comboBox)
        {
            comboBox.IsDropDownOpen = !comboBox.IsDropDownOpen;
            e.Handled = true;
        }
    }
}
