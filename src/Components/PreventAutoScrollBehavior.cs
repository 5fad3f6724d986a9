/*
 * When attached to a ListBox, marks every RequestBringIntoView event that reaches it as handled.
 * It subscribes on attach and unsubscribes on detach, so no handler stays on a detached ListBox.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace FidoKeyManager.Components;

public class PreventAutoScrollBehavior : Behavior<ListBox>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.RequestBringIntoView += OnRequestBringIntoView;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.RequestBringIntoView -= OnRequestBringIntoView;
        base.OnDetaching();
    }

    private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Block: prevent the ListBox from bringing the selected item into view.
        e.Handled = true;
    }
}
