namespace FidoKeyManager.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;

/// <summary>
/// Icon Button control: displays an icon and optional text and exposes a Command.
///
/// Keyboard shortcut support:
///   - CaptureKey: key that triggers the action (e.g. Key.G)
///   - CaptureModifiers: modifiers that must be held (e.g. ModifierKeys.Control)
///   - CaptureKeyName: string version for XAML binding (converted via Enum.TryParse)
///
/// Window-level key capture:
///   Set CaptureKey + CaptureModifiers and the control automatically attaches
///   to the parent window's PreviewKeyDown.  The key guard requires:
///   - The user holds the exact modifiers (CaptureModifiers)
///   - Pressing CaptureKey triggers Command
/// </summary>
public partial class IconButton : UserControl
{
    #region Constructor

    /// <summary>
    /// Key capture follows load and visibility, so a hidden or unloaded button never holds a window
    /// handler or a place in its window's root stack.
    /// </summary>
    public IconButton()
    {
        InitializeComponent();

        IsVisibleChanged += OnIsVisibleChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// The button can be visible before it sits in a window, so attaching is tried again on Loaded.
    /// A repeat call for the same window returns early.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (IsVisible)
            AttachWindowHandler();
    }

    /// <summary>
    /// Removes the window handler, so the window no longer calls into this control. It also
    /// releases this button's share of its root.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachWindowHandler();
    }

    /// <summary>
    /// Hiding a button gives up its root, so the view beneath can get its shortcuts back.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            AttachWindowHandler();
        else
            DetachWindowHandler();
    }

    #endregion

    #region Dependency Properties

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(IconButton), new PropertyMetadata(string.Empty));

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public static readonly DependencyProperty IconKindProperty =
        DependencyProperty.Register(nameof(IconKind), typeof(string), typeof(IconButton), new PropertyMetadata(string.Empty));

    public string IconKind
    {
        get { return (string)GetValue(IconKindProperty); }
        set { SetValue(IconKindProperty, value); }
    }

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(IconButton), new PropertyMetadata(null));

    public ICommand? Command
    {
        get { return (ICommand?)GetValue(CommandProperty); }
        set { SetValue(CommandProperty, value); }
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(IconButton), new PropertyMetadata(null));

    public object? CommandParameter
    {
        get { return GetValue(CommandParameterProperty); }
        set { SetValue(CommandParameterProperty, value); }
    }

    public static readonly DependencyProperty IsFocusableProperty =
        DependencyProperty.Register(nameof(IsFocusable), typeof(bool), typeof(IconButton), new PropertyMetadata(true));

    public bool IsFocusable
    {
        get { return (bool)GetValue(IsFocusableProperty); }
        set { SetValue(IsFocusableProperty, value); }
    }

    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(IconButton), new PropertyMetadata(24.0));

    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    /// <summary>
    /// If set (Key != None), Command is triggered when this key + modifiers are pressed.
    /// </summary>
    public static readonly DependencyProperty CaptureKeyProperty =
        DependencyProperty.Register(nameof(CaptureKey), typeof(Key), typeof(IconButton), new PropertyMetadata(Key.None));

    public Key CaptureKey
    {
        get { return (Key)GetValue(CaptureKeyProperty); }
        set { SetValue(CaptureKeyProperty, value); }
    }

    public static readonly DependencyProperty CaptureModifiersProperty =
        DependencyProperty.Register(nameof(CaptureModifiers), typeof(ModifierKeys), typeof(IconButton), new PropertyMetadata(ModifierKeys.None));

    public ModifierKeys CaptureModifiers
    {
        get { return (ModifierKeys)GetValue(CaptureModifiersProperty); }
        set { SetValue(CaptureModifiersProperty, value); }
    }

    /// <summary>
    /// String version of CaptureKey for XAML binding.
    /// When set, automatically converts to Key via Enum.TryParse.
    /// Example: CaptureKeyName="G" becomes CaptureKey=Key.G
    /// </summary>
    public static readonly DependencyProperty CaptureKeyNameProperty =
        DependencyProperty.Register(nameof(CaptureKeyName), typeof(string), typeof(IconButton),
            new PropertyMetadata(string.Empty, OnCaptureKeyNameChanged));

    public string CaptureKeyName
    {
        get { return (string)GetValue(CaptureKeyNameProperty); }
        set { SetValue(CaptureKeyNameProperty, value); }
    }

    /// <summary>
    /// A null name leaves CaptureKey unchanged. An empty or unknown name sets Key.None, which turns
    /// capture off. Changing the key does not attach or detach anything; that happens only on
    /// Loaded or on a visibility change.
    /// </summary>
    private static void OnCaptureKeyNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconButton btn)
        {
            var keyName = e.NewValue as string;
            if (keyName != null)
            {
                if (Enum.TryParse<Key>(keyName, ignoreCase: true, out var key))
                {
                    btn.CaptureKey = key;
                }
                else
                {
                    btn.CaptureKey = Key.None;
                }
            }
        }
    }

    public static readonly DependencyProperty RequireTopmostProperty =
        DependencyProperty.Register(nameof(RequireTopmost), typeof(bool), typeof(IconButton), new PropertyMetadata(true));

    public bool RequireTopmost
    {
        get { return (bool)GetValue(RequireTopmostProperty); }
        set { SetValue(RequireTopmostProperty, value); }
    }

    public static readonly DependencyProperty SamplePointCountProperty =
        DependencyProperty.Register(nameof(SamplePointCount), typeof(int), typeof(IconButton), new PropertyMetadata(5));

    public int SamplePointCount
    {
        get { return (int)GetValue(SamplePointCountProperty); }
        set { SetValue(SamplePointCountProperty, value); }
    }

    /// <summary>
    /// Optional: the element whose parent Window's PreviewKeyDown this IconButton attaches to.
    /// When null, the control uses FindNearestContainingFrameworkElement to locate
    /// its direct container, then follows to the containing Window.
    /// </summary>
    public static readonly DependencyProperty AttachedRootProperty =
        DependencyProperty.Register(nameof(AttachedRoot), typeof(FrameworkElement), typeof(IconButton), new PropertyMetadata(null, OnAttachedRootChanged));

    public FrameworkElement? AttachedRoot
    {
        get { return (FrameworkElement?)GetValue(AttachedRootProperty); }
        set { SetValue(AttachedRootProperty, value); }
    }

    /// <summary>
    /// Per-window stack of attached roots.  Each entry has a unique list of roots
    /// and a ref count per root.  Only the TOP-MOST root (last pushed) in the stack
    /// may receive key events.  When a visible IconButton is Loaded, its attached root
    /// is pushed to the window's stack.  When Unloaded or invisible, it is removed
    /// (ref count decrement; removed entirely at zero).
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Entries are keyed by Window and dropped when their last root is released. Stack holds each
    /// root once, and RefCounts counts the buttons that share it.
    /// </summary>
    private static readonly Dictionary<Window, RootStackEntry> s_windowRootStacks = new();

    private class RootStackEntry
    {
        public readonly List<FrameworkElement> Stack = new();
        public readonly Dictionary<FrameworkElement, int> RefCounts = new();
    }

    /// <summary>
    /// A root that is already present keeps its place; only its first push puts it on top. Example:
    /// pushing A, then B, then A gives Stack [A, B] with A counted twice, and B stays on top.
    /// </summary>
    private static void PushAttachedRoot(Window win, FrameworkElement root)
    {
        lock (s_lock)
        {
            if (!s_windowRootStacks.TryGetValue(win, out var entry))
            {
                entry = new RootStackEntry();
                s_windowRootStacks[win] = entry;
            }
            if (entry.RefCounts.TryGetValue(root, out var count))
            {
                entry.RefCounts[root] = count + 1;
                return;
            }
            entry.RefCounts[root] = 1;
            entry.Stack.Add(root);
        }
    }

    /// <summary>
    /// An unknown window or root does nothing. At zero the root is removed wherever it sits, so the
    /// root below becomes top again. Example: releasing B from [A, B] leaves A on top.
    /// </summary>
    private static void DecrementAttachedRoot(Window win, FrameworkElement root)
    {
        lock (s_lock)
        {
            if (!s_windowRootStacks.TryGetValue(win, out var entry))
                return;
            if (!entry.RefCounts.TryGetValue(root, out var count))
                return;
            if (count > 1)
            {
                entry.RefCounts[root] = count - 1;
                return;
            }
            entry.RefCounts.Remove(root);
            entry.Stack.RemoveAll(r => r == root);
            if (entry.RefCounts.Count == 0)
                s_windowRootStacks.Remove(win);
        }
    }

    /// <summary>
    /// A window with no entry has no top root, so this returns false.
    /// </summary>
    private static bool IsTopAttachedRoot(Window win, FrameworkElement root)
    {
        lock (s_lock)
        {
            if (!s_windowRootStacks.TryGetValue(win, out var entry))
                return false;
            return entry.Stack.Count > 0 && entry.Stack[^1] == root;
        }
    }

    private static void OnAttachedRootChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not IconButton ib)
            return;

        // Handle RootStackEntry cleanup from the old root value, or from the container the button
        // resolved while AttachedRoot was unset. Only a root this button pushed is released.
        if (ib._attachedRoot is FrameworkElement oldRoot)
        {
            var oldWin = Window.GetWindow(oldRoot);
            if (oldWin is not null && ib._pushedAttachedRoot)
                DecrementAttachedRoot(oldWin, oldRoot);
            ib._pushedAttachedRoot = false;

            // If the handler is attached to the old root's window, detach it
            // and let AttachWindowHandler re-evaluate below using the new root.
            if (ib._attachedWindow == oldWin && ib._windowKeyHandler is not null)
            {
                try
                {
                    if (oldWin is not null)
                        oldWin.PreviewKeyDown -= ib._windowKeyHandler;
                }
                catch { /* ignore */ }
                // Clearing the window lets AttachWindowHandler get past its same-window early
                // return and push the new root.
                ib._attachedWindow = null;
                ib._windowKeyHandler = null;
            }
        }

        // Use the root immediately so AttachWindowHandler can resolve the correct window.
        ib._attachedRoot = e.NewValue as FrameworkElement;

        // When the button is not loaded and visible, Loaded or IsVisibleChanged attaches it later.
        if (ib.IsLoaded && ib.IsVisible)
        {
            try { ib.AttachWindowHandler(); }
            catch { /* ignore */ }
        }
    }

    #endregion

    #region Private fields

    private FrameworkElement? _attachedRoot;
    private Window? _attachedWindow;
    private KeyEventHandler? _windowKeyHandler;
    private bool _pushedAttachedRoot;

    #endregion

    #region Window-level key capture

    /// <summary>
    /// Roots are resolved in this order: AttachedRoot, then the nearest framework-element ancestor,
    /// then the window of the button itself. Without a CaptureKey nothing is attached.
    /// </summary>
    private void AttachWindowHandler()
    {
        if (CaptureKey == Key.None)
            return;

        // 1) Prefer explicit AttachedRoot (set via XAML) to determine the window.
        Window? resolvedWindow = null;
        FrameworkElement? resolvedRoot = null;

        if (_attachedRoot is not null)
        {
            // Resolve the window that actually contains the attached root
            var win = Window.GetWindow(_attachedRoot);
            if (win is not null)
            {
                resolvedWindow = win;
                resolvedRoot = _attachedRoot;
            }
        }

        // 2) If no explicit AttachedRoot, find the nearest containing framework element (visual-tree ancestor)
        if (resolvedWindow is null)
        {
            var container = FindNearestContainingFrameworkElement();
            if (container is not null)
            {
                resolvedRoot = container;
                resolvedWindow = Window.GetWindow(container);
            }
        }

        // 3) Fallback: if still null, use the parent window of this control
        if (resolvedWindow is null)
            resolvedWindow = Window.GetWindow(this);

        // The button is not in a window yet, so nothing is attached and a later Loaded tries
        // again.
        if (resolvedWindow is null)
            return;

        // If we're already attached to the same window, nothing to do.
        if (_attachedWindow == resolvedWindow)
            return;

        // Otherwise detach from previous window (if any) before attaching to the resolved window
        if (_attachedWindow is not null && _windowKeyHandler is not null)
        {
            try { _attachedWindow.PreviewKeyDown -= _windowKeyHandler; }
            catch { /* ignore */ }
        }

        _attachedWindow = resolvedWindow;

        // Push this IconButton's attached root so the window's key handler
        // only fires this control when its root is the most-recently-attached one.
        if (resolvedRoot is not null && Window.GetWindow(resolvedRoot) == resolvedWindow)
        {
            // When the root cannot be resolved (the window fallback), nothing is pushed, and the
            // key handler then skips the top-root check.
            PushAttachedRoot(resolvedWindow, resolvedRoot);
            _pushedAttachedRoot = true;
            // The root is kept in the field only, not in AttachedRoot, so that DetachWindowHandler
            // releases the same element that was pushed.
            if (_attachedRoot is null)
                _attachedRoot = resolvedRoot; // also store for later detach
        }
        else
        {
            _pushedAttachedRoot = false;
        }

        // Create the handler once and reuse it on later attaches.
        if (_windowKeyHandler is null)
        {
            // The delegate is stored because -= removes only that same instance.
            _windowKeyHandler = (s, e) => Window_PreviewKeyDown(s, e);
        }

        _attachedWindow.PreviewKeyDown += _windowKeyHandler;
    }

    private void DetachWindowHandler()
    {
        if (_attachedWindow is not null && _windowKeyHandler is not null)
        {
            try { _attachedWindow.PreviewKeyDown -= _windowKeyHandler; }
            catch { /* ignore */ }
        }

        // Decrement ref count and remove from window root stack
        if (_pushedAttachedRoot && _attachedRoot is not null && _attachedWindow is not null)
            DecrementAttachedRoot(_attachedWindow, _attachedRoot);

        // _attachedRoot is kept, but clearing the window lets the next attach pass the same-window
        // check.
        _attachedWindow = null;
        _windowKeyHandler = null;
        _pushedAttachedRoot = false;
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the window before the focused element sees the key, so the
    /// shortcut fires even while a text box has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (CaptureKey == Key.None)
            return;

        // Only trigger when the correct key + modifiers are pressed
        var pressedKey = e.Key == Key.System ? e.SystemKey : e.Key;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Without this
        // mapping, Alt+G would never match.
        if (pressedKey != CaptureKey)
            return;

        // Modifiers must match exactly, so Ctrl+Shift+G does not fire a Ctrl+G capture. With
        // CaptureModifiers None, the key must be pressed with no modifier held.
        if (Keyboard.Modifiers != CaptureModifiers)
            return;

        if (!IsVisible)
            return;

        // Ensure this IconButton's attached root is the top-most attached root
        // in its window, so an inactive view does not intercept shortcuts.
        if (_attachedRoot is not null && _attachedWindow is not null)
        {
            // When several views share one shortcut, only buttons in the most recently pushed root
            // respond.
            if (!IsTopAttachedRoot(_attachedWindow, _attachedRoot))
                return;
        }

        var command = Command;
        var parameter = CommandParameter;
        if (command is not null && command.CanExecute(parameter))
        {
            command.Execute(parameter);
            // The key is marked handled only when the command runs, so a command that cannot
            // execute lets the key reach the focused element.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Locate the nearest visual ancestor that is a FrameworkElement.
    /// </summary>
    private FrameworkElement? FindNearestContainingFrameworkElement()
    {
        // This is normally the immediate visual parent, so buttons in different panels push
        // different roots. Set AttachedRoot to give a whole view one root.
        DependencyObject? parent = VisualTreeHelper.GetParent(this);
        while (parent is not null)
        {
            if (parent is FrameworkElement fe)
                return fe;
            parent = VisualTreeHelper.GetParent(parent);
        }

        return null;
    }

    #endregion
}
