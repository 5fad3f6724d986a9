using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FidoKeyManager.Models;
using FidoKeyManager.ViewModels;

namespace FidoKeyManager;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ViewModel?.InitDeviceListCommand.Execute("Load");
        Closed += (_, _) => ViewModel?.InitDeviceListCommand.Execute("Close");
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    /// <summary>
    /// The list is bound one way because swapping MainNavItems on a mode change clears its
    /// selection, and SelectedMainNavItem takes no null; a picked item is passed on here.
    /// </summary>
    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is NavItem item && ViewModel is { } vm && vm.SelectedMainNavItem != item)
            vm.SelectedMainNavItem = item;
    }
}
