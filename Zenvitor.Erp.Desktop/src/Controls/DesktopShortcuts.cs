/*
 * Routes keyboard shortcuts to buttons tagged with an attached ShortcutAction. Initialize
 * registers one class-level PreviewKeyDown handler for all windows. For windows that have not
 * opted out, TryHandleButtons looks up the action mapped to the pressed key in
 * ShortcutPreferences.Current. Resolve then picks a single matching button by walking outward from
 * the focused element, and the button is invoked through its automation peer. Tagging a button
 * also binds its accelerator-key automation property and its tooltip to the action's current
 * gesture.
 */
namespace Zenvitor.Erp.Desktop.Controls;

using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

/// <summary>
/// Presentation-layer routing only. Actions are resolved in the active window and then invoke
/// the matching button nearest to the focused element.
/// </summary>
public static class DesktopShortcuts
{
    /// <summary>
    /// Setting a non-None value on a Button runs ActionChanged, which attaches the gesture
    /// bindings.
    /// </summary>
    public static readonly DependencyProperty ActionProperty = DependencyProperty.RegisterAttached(
        nameof(Action),
        typeof(ShortcutAction),
        typeof(DesktopShortcuts),
        new PropertyMetadata(ShortcutAction.None, ActionChanged));

    /// <summary>
    /// Windows that route their shortcuts themselves set this flag to skip the automatic
    /// button routing.
    /// </summary>
    public static readonly DependencyProperty UseCustomRoutingProperty = DependencyProperty.RegisterAttached(
        "UseCustomRouting",
        typeof(bool),
        typeof(DesktopShortcuts),
        new PropertyMetadata(false));

    /// <summary>
    /// Optional scope element for a button. When it is set, the button only matches while that
    /// scope is on the focus ancestor path.
    /// </summary>
    private static readonly DependencyProperty FocusScopeProperty = DependencyProperty.RegisterAttached(
        "FocusScope",
        typeof(DependencyObject),
        typeof(DesktopShortcuts));

    /// <summary>
    /// Guards against registering the class handler more than once.
    /// </summary>
    private static bool _initialized;

    public static ShortcutAction GetAction(DependencyObject element) =>
        (ShortcutAction)(element.GetValue(ActionProperty) ?? ShortcutAction.None);

    public static void SetAction(DependencyObject element, ShortcutAction value) =>
        element.SetValue(ActionProperty, value);

    public static bool GetUseCustomRouting(DependencyObject element) =>
        (bool)(element.GetValue(UseCustomRoutingProperty) ?? false);

    public static void SetUseCustomRouting(DependencyObject element, bool value) =>
        element.SetValue(UseCustomRoutingProperty, value);

    internal static void SetFocusScope(Button button, DependencyObject scope) =>
        button.SetValue(FocusScopeProperty, scope);

    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // A class handler fires for every Window instance, including dialogs built in code, before
        // instance handlers on the window.
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler((sender, args) =>
            {
                if (sender is Window window && !GetUseCustomRouting(window))
                {
                    // When a button matched, Handled keeps the key away from the focused control,
                    // and this also applies to swallowed repeats.
                    args.Handled = TryHandleButtons(window, args);
                }
            }));
    }

    /// <summary>
    /// Fluent helper. With showGesture, string content is replaced by a binding that appends the
    /// gesture to it. Non-string content is left as it is.
    /// </summary>
    internal static Button WithShortcut(this Button button, ShortcutAction action, bool showGesture = false)
    {
        SetAction(button, action);
        if (showGesture && button.Content is string label)
        {
            BindingOperations.SetBinding(button, ContentControl.ContentProperty, GestureBinding(action, new HintConverter(label)));
        }

        return button;
    }

    /// <summary>
    /// The path "[Action]" reads the gesture through the preferences indexer, keyed by the action's
    /// name.
    /// </summary>
    internal static Binding GestureBinding(ShortcutAction action, IValueConverter? converter = null) =>
        new($"[{action}]")
        {
            Source = ShortcutPreferences.Current,
            Mode = BindingMode.OneWay,
            Converter = converter
        };

    /// <summary>
    /// Compares the preference's assigned gesture with a gesture built from the given key and
    /// modifiers, using ShortcutKey equality.
    /// </summary>
    internal static bool Matches(ShortcutAction action, Key key, ModifierKeys modifiers)
    {
        ShortcutKey? assigned = ShortcutPreferences.Current.GestureFor(action);
        ShortcutKey pressed = new(key, modifiers);
        return assigned == pressed;
    }

    internal static bool Matches(ShortcutAction action, KeyEventArgs e)
    {
        ShortcutKey? assigned = ShortcutPreferences.Current.GestureFor(action);
        ShortcutKey pressed = ShortcutKey.Read(e);
        return assigned == pressed;
    }

    internal static bool TryHandleButtons(DependencyObject root, KeyEventArgs e)
    {
        var pressed = ShortcutKey.Read(e);
        ShortcutAction action = ShortcutPreferences.Current.Find(pressed);
        // Unmapped keys, and the Save and CloseTab actions, are never routed to buttons, so the
        // event is left unhandled for other handlers.
        if (action is ShortcutAction.None or ShortcutAction.Save or ShortcutAction.CloseTab)
        {
            return false;
        }

        // The event's original source is preferred over keyboard focus as the starting point for
        // the ancestor walk.
        var focus = e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;
        var button = Resolve(root, action, focus, pressed.Modifiers == ModifierKeys.None);
        if (button is null)
        {
            return false;
        }

        // Auto-repeat is consumed without invoking anything, so holding a key fires the button
        // only once.
        if (e.IsRepeat)
        {
            return true;
        }

        // The event counts as handled even when the button is not invoked because it is disabled
        // or hidden.
        button.Focus();
        if (button.IsEnabled && button.IsVisible)
        {
            (UIElementAutomationPeer.CreatePeerForElement(button)?.GetPattern(PatternInterface.Invoke)
                as IInvokeProvider)?.Invoke();
        }

        return true;
    }

    /// <summary>
    /// Returns null whenever the choice is blocked or ambiguous, so the caller leaves the key
    /// unhandled.
    /// </summary>
    internal static Button? Resolve(DependencyObject root, ShortcutAction action,
        DependencyObject? focus, bool unmodified)
    {
        var focusPath = Ancestors(focus).ToArray();
        // Open menus and drop-downs keep their own keys.
        if (focusPath.Any(item => item is MenuItem or ComboBox { IsDropDownOpen: true } or DatePicker { IsDropDownOpen: true }))
        {
            return null;
        }

        // Remove is only routed when focus is inside the window being searched.
        if (action == ShortcutAction.Remove && !focusPath.Contains(root))
        {
            return null;
        }

        // Remove always, and Insert without modifiers, yield to text inputs and editing grid
        // cells, so those keys stay with the editor.
        if (action == ShortcutAction.Remove
            || (unmodified && action == ShortcutAction.Insert))
        {
            if (focusPath.Any(item => item is TextBoxBase or PasswordBox or ComboBox
                or DataGridCell { IsEditing: true }))
            {
                return null;
            }
        }

        // A candidate is enabled, tagged with this action, and either has no scope or has a scope
        // on the focus path. Buttons has already dropped hidden subtrees.
        var buttons = Buttons(root)
            .Where(button => button.IsEnabled && GetAction(button) == action
                && (button.GetValue(FocusScopeProperty) is not DependencyObject scope
                    || focusPath.Contains(scope)))
            .ToArray();
        // Zero or one candidate leaves nothing to choose between.
        if (buttons.Length <= 1)
        {
            return buttons.FirstOrDefault();
        }

        // Walks outward from focus. The first ancestor that contains exactly one candidate wins.
        // If it contains two or more, the choice is ambiguous and null is returned. For example,
        // with focus in panel A, an Add button in A and another in panel B, the A ancestor yields
        // only A's button. Take(2) is enough to tell one from many.
        foreach (var ancestor in focusPath)
        {
            var nearest = buttons.Where(button => Ancestors(button).Contains(ancestor))
                .Take(2)
                .ToArray();
            if (nearest.Length == 1)
            {
                return nearest[0];
            }

            if (nearest.Length > 1)
            {
                return null;
            }
        }

        // Reached when no ancestor of focus contains any candidate, for example when focus is null
        // or outside the root.
        return null;
    }

    /// <summary>
    /// Yields the element itself first. It climbs the visual parent for visuals, Parent for content
    /// elements, and the logical parent otherwise, so focus inside flow content still reaches the
    /// visual tree.
    /// </summary>
    private static IEnumerable<DependencyObject> Ancestors(DependencyObject? element)
    {
        while (element is not null)
        {
            yield return element;
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : element is FrameworkContentElement content
                    ? content.Parent
                    : LogicalTreeHelper.GetParent(element);
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree that prunes invisible subtrees. A Button's own
    /// children are searched too, and non-visual nodes end a branch.
    /// </summary>
    private static IEnumerable<Button> Buttons(DependencyObject element)
    {
        if (element is UIElement { IsVisible: false })
        {
            yield break;
        }

        if (element is Button button)
        {
            yield return button;
        }

        if (element is not Visual and not Visual3D)
        {
            yield break;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            foreach (var child in Buttons(VisualTreeHelper.GetChild(element, index)))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Only Buttons given a non-None action are wired. Each change replaces the earlier bindings.
    /// </summary>
    private static void ActionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs change)
    {
        if (sender is not Button button
            || change.NewValue is not ShortcutAction action
            || action == ShortcutAction.None)
        {
            return;
        }

        BindingOperations.SetBinding(button, System.Windows.Automation.AutomationProperties.AcceleratorKeyProperty,
            GestureBinding(action));
        // Custom tooltip objects are left untouched. A string tooltip, or the action's definition
        // label, becomes the hint label. Single throws unless exactly one definition matches the
        // action.
        if (button.ToolTip is null || button.ToolTip is string)
        {
            string label = button.ToolTip as string
                ?? ShortcutPreferences.Definitions.Single(item => item.Action == action).Label;
            BindingOperations.SetBinding(button, ToolTipService.ToolTipProperty, GestureBinding(action, new HintConverter(label)));
        }
    }

    /// <summary>
    /// Appends " · " and the gesture when the gesture is a non-empty string, for example label
    /// "Novo" with gesture "F2" gives "Novo · F2". Otherwise it returns the bare label. Only
    /// one-way conversion is supported.
    /// </summary>
    internal sealed class HintConverter(string label) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) =>
            value is string gesture && gesture.Length > 0 ? label + " · " + gesture : label;

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
