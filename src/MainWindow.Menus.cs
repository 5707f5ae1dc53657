/*
 * The small builders every menu and side-pane section of the main window is made from: action,
 * check and radio items, opening a menu under its button, the themed small button, and the two
 * visual-tree walks (shared with DragReorder). Does lets a MenuItem made inline take its click
 * action in the same expression.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalvaVex;

public partial class MainWindow
{
    /// <summary>
    /// A plain menu entry that runs <paramref name="action"/>. The gesture is only shown, not bound;
    /// keepOpen leaves the menu open after the click, and highlighted sets the entry in bold.
    /// Static, because nested helper classes build entries with it too.
    /// </summary>
    internal static MenuItem ActionItem(string header, Action action, string? gesture = null, bool enabled = true,
        bool keepOpen = false, bool highlighted = false)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled, StaysOpenOnClick = keepOpen };
        if (highlighted) item.FontWeight = FontWeights.SemiBold;
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>A checkable entry; <paramref name="set"/> gets the new check state after each click.</summary>
    internal static MenuItem CheckItem(string header, bool on, Action<bool> set)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = on };
        // WPF flips IsChecked before raising Click, so the item already holds the new state here.
        item.Click += (_, _) => set(item.IsChecked);
        return item;
    }

    /// <summary>
    /// Mutually exclusive choices added straight to <paramref name="menu"/>: the one marked true is
    /// ticked, and a click moves the tick to the chosen entry before running its action.
    /// </summary>
    private static void RadioChoices(ItemsControl menu, params (string Text, bool On, Action Act)[] choices)
    {
        var items = new List<MenuItem>();
        foreach (var (text, on, act) in choices)
        {
            var item = new MenuItem { Header = text, IsCheckable = true, IsChecked = on };
            item.Click += (_, _) => { foreach (var i in items) i.IsChecked = i == item; act(); };
            items.Add(item);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Plain actions added straight to <paramref name="menu"/>, each with its shown key: the bool
    /// says whether each can be used now, and none of them gets a tick.
    /// </summary>
    private static void AddActionItems(ItemsControl menu, params (string Text, bool Enabled, Action Act, string Gesture)[] actions)
    {
        foreach (var (text, enabled, act, gesture) in actions)
            menu.Items.Add(ActionItem(text, act, gesture, enabled));
    }

    /// <summary>Opens <paramref name="menu"/> just below <paramref name="anchor"/>, as a toolbar button's drop-down.</summary>
    private static void ShowMenuUnder(FrameworkElement anchor, ContextMenu menu)
    {
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>EditJobPanel's small button, dressed in the main window's live theme brushes.</summary>
    private static Button SmallButton(string text, Action click)
    {
        var b = EditJobPanel.Small(text, click);
        b.Background = Theme.Button;
        b.Foreground = Theme.Text;
        return b;
    }

    /// <summary>The nearest element of type T at or above <paramref name="d"/>, or null.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject => DragReorder.FindAncestor<T>(d);

    /// <summary>The first element of type T at or below <paramref name="d"/>, depth first, or null.</summary>
    private static T? FindDescendant<T>(DependencyObject d) where T : DependencyObject => DragReorder.FindDescendant<T>(d);
}

/// <summary>Click wiring for menu entries made inline.</summary>
static class MenuItemExtensions
{
    /// <summary>Runs <paramref name="action"/> on every click and hands the item back.</summary>
    public static MenuItem Does(this MenuItem item, Action action)
    {
        item.Click += (_, _) => action();
        return item;
    }
}
