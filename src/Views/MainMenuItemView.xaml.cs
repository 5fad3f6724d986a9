/*
 * Code-behind user control with no logic of its own: the constructor only builds the content its
 * XAML markup defines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FidoKeyManager.Views
{
    /// <summary>
    /// Interaction logic for MainMenuItemView.xaml
    /// </summary>
    public partial class MainMenuItemView : UserControl
    {
        public MainMenuItemView()
        {
            InitializeComponent();
        }
    }
}
