/*
 * Adds drag-to-reorder to a ListBox bound to an ObservableCollection, with the per-list state kept
 * in closures set up by Attach. Mouse-down records the pressed item, and mouse-move past the
 * system drag threshold starts a drag carrying the items to move. During DragOver the insertion
 * slot is worked out and the adorner line is moved there. Drop then removes the moved items and
 * re-inserts them as one block at the slot, adjusted for the removed items, and reselects them.
 * The drag payload uses a private format, so only drags started here are handled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVex {
  // Drag-to-reorder for ListBoxes: a horizontal insertion line follows
  // the cursor (accent color, auto-scrolls near the edges) and the dragged
  // items are moved to the slot under it.
  // Pressing a selected item of a multi-selection without dragging keeps the
  // selection until mouse-up; dragging a selected item moves the whole selection.
  internal static class DragReorder {
    /// <summary>
    /// A private data format lets these handlers ignore drags from other sources, and IsOurs lets
    /// other drop handlers skip reorder drags.
    /// </summary>
    const string Format = "calvaVex.reorder";

    public static bool IsOurs(DragEventArgs e) => e.Data.GetDataPresent(Format);

    public static void Attach<T>(ListBox list, ObservableCollection<T> items, Action? moved = null) where T : class {
      Point start = default;
      T? pressed = null;
      bool keepSelection = false;
      InsertLine? line = null;

      list.PreviewMouseLeftButtonDown += (_, e) => {
        start = e.GetPosition(list);
        pressed = ItemAt<T>(list, e.OriginalSource);
        keepSelection = false;
        // Handling the press stops the ListBox from collapsing a multi-selection before a possible
        // drag; Ctrl/Shift clicks and clicks on buttons inside items keep normal behaviour.
        if (pressed != null && list.SelectedItems.Count > 1 && list.SelectedItems.Contains(pressed)
            && Keyboard.Modifiers == ModifierKeys.None && !IsInside<ButtonBase>(e.OriginalSource)) {
          keepSelection = true; // might become a move-drag; decide on mouse-up
          e.Handled = true;
          list.Focus();
        }
      };
      list.PreviewMouseLeftButtonUp += (_, _) => {
        // A press that never became a drag ends by selecting only the pressed item, as a plain
        // click would.
        if (keepSelection && pressed != null) list.SelectedItem = pressed; // back to just this item
        keepSelection = false;
        pressed = null;
      };
      list.PreviewMouseMove += (_, e) => {
        if (e.LeftButton != MouseButtonState.Pressed || pressed == null) return;
        var delta = e.GetPosition(list) - start;
        // Movement under the system minimum drag distance on both axes is treated as a click, not
        // a drag.
        if (Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance
            && Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance) return;
        // drag source: the dragged item plus any other selected ones (in list order)
        var moving = list.SelectedItems.Contains(pressed)
            ? list.SelectedItems.OfType<T>().OrderBy(items.IndexOf).ToList()
            : new List<T> { pressed };
        // State is cleared before DoDragDrop, which blocks until the drag ends; the line is
        // removed afterwards in case the drag was cancelled or ended outside the list.
        pressed = null;
        keepSelection = false;
        DragDrop.DoDragDrop(list, new DataObject(Format, moving), DragDropEffects.Move);
        line?.Remove();
        line = null;
      };

      list.PreviewDragOver += (_, e) => {
        if (!IsOurs(e)) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
        int at = InsertIndex(list, items, e.GetPosition(list), out double lineY);
        // Add returns null when the list has no adorner layer; the drag still works, just without
        // a line.
        line ??= InsertLine.Add(list);
        line?.MoveTo(lineY);
        AutoScroll(list, e.GetPosition(list));
      };
      list.PreviewDragLeave += (_, e) => {
        var pos = e.GetPosition(list);
        // DragLeave also fires when the cursor crosses child elements, so the line is removed only
        // when the point is really outside the list's bounds.
        if (pos.X < 0 || pos.Y < 0 || pos.X >= list.ActualWidth || pos.Y >= list.ActualHeight) {
          line?.Remove();
          line = null;
        }
      };
      list.PreviewDrop += (_, e) => {
        if (!IsOurs(e)) return;
        // The payload must be a List of this list's item type; otherwise the drop is left to other
        // handlers.
        if (e.Data.GetData(Format) is not List<T> moving) return;
        e.Handled = true;
        line?.Remove();
        line = null;
        Drop(list, items, moving, e.GetPosition(list));
        moved?.Invoke();
      };
    }

    // Move the dragged items to the insertion slot under the cursor.
    internal static void Drop<T>(ListBox list, ObservableCollection<T> items, List<T> moving, Point p) where T : class {
      int at = InsertIndex(list, items, p, out _);
      // For [A,B,C,D,E] moving [B,D] with slot 4: both lie before the slot, so above is 2; after
      // removal [A,C,E] the slot becomes 2, giving [A,C,B,D,E].
      int above = moving.Count(m => items.IndexOf(m) < at); // removed items before the slot
      foreach (var m in moving) items.Remove(m);
      at = Math.Clamp(at - above, 0, items.Count);
      for (int i = 0; i < moving.Count; i++) items.Insert(at + i, moving[i]);
      list.SelectedItems.Clear();
      foreach (var m in moving) list.SelectedItems.Add(m);
      list.ScrollIntoView(moving[0]);
    }

    // ---- geometry ----

    static bool IsInside<TE>(object? source) where TE : DependencyObject => FindAncestor<TE>(source as DependencyObject) != null;

    /// <summary>The nearest T at or above d, or null; the main window's tree uses this walk too.</summary>
    internal static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject {
      // Walks up the visual tree, switching to the logical parent for non-visual elements such as
      // text content elements.
      for (; d != null;
           d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        if (d is T found) return found;
      return null;
    }

    static T? ItemAt<T>(ListBox list, object? source) where T : class {
      // Stops at the list itself so an item is only found when the press is inside an item
      // container.
      for (DependencyObject? d = source as DependencyObject; d != null && d != list;
           d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        if (d is ListBoxItem lbi) return lbi.DataContext as T;
      return null;
    }

    // index to insert at (0..items.Count) and the y of the line to draw
    static int InsertIndex<T>(ListBox list, ObservableCollection<T> items, Point p, out double lineY) {
      lineY = 0;
      double last = 0;
      for (int i = 0; i < items.Count; i++) {
        // Containers that are not generated (e.g. virtualized) or hidden are skipped, and the slot
        // is the first visible item whose midpoint lies below the cursor.
        if (list.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem c || !c.IsVisible) continue;
        double top = c.TranslatePoint(new Point(0, 0), list).Y;
        double mid = top + c.ActualHeight / 2, bottom = top + c.ActualHeight;
        last = bottom;
        if (p.Y < mid) { lineY = top; return i; }
      }
      // Below every item: insert at the end, with the line at the bottom of the last visible item.
      lineY = last;
      return items.Count;
    }

    static void AutoScroll(ListBox list, Point p) {
      var sv = FindDescendant<ScrollViewer>(list);
      if (sv == null) return;
      const double band = 28; // px from the top/bottom edge
      // With content scrolling the offset counts items, so the list moves one item; with pixel
      // scrolling it moves 20 pixels per DragOver event.
      if (p.Y < band) sv.ScrollToVerticalOffset(sv.VerticalOffset - (sv.CanContentScroll ? 1 : 20));
      else if (p.Y > list.ActualHeight - band) sv.ScrollToVerticalOffset(sv.VerticalOffset + (sv.CanContentScroll ? 1 : 20));
    }

    /// <summary>The first T at or below d, depth first, or null.</summary>
    internal static T? FindDescendant<T>(DependencyObject d) where T : DependencyObject {
      if (d is T self) return self;
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        if (FindDescendant<T>(VisualTreeHelper.GetChild(d, i)) is { } found) return found;
      return null;
    }

    // insertion indicator: the accent line that follows the drag cursor
    sealed class InsertLine : Adorner {
      /// <summary>
      /// One frozen pen is shared by every line instance.
      /// </summary>
      static readonly Pen Pen = MakePen();
      static Pen MakePen() {
        var p = new Pen(new SolidColorBrush(Color.FromRgb(0x3A, 0x8D, 0xDE)), 2.5); // accent
        p.Freeze();
        return p;
      }
      double _y;
      InsertLine(UIElement e) : base(e) => IsHitTestVisible = false;

      public static InsertLine? Add(ListBox list) {
        var layer = AdornerLayer.GetAdornerLayer(list);
        if (layer == null) return null;
        var line = new InsertLine(list);
        layer.Add(line);
        return line;
      }
      public void MoveTo(double y) {
        // Changes under half a pixel skip the redraw to avoid re-rendering on every DragOver.
        if (Math.Abs(y - _y) > 0.5) { _y = y; InvalidateVisual(); }
      }
      public void Remove() => AdornerLayer.GetAdornerLayer(AdornedElement)?.Remove(this);

      protected override void OnRender(DrawingContext dc) {
        double w = ((FrameworkElement)AdornedElement).ActualWidth;
        // The y is kept one pixel inside the list, so a line at the very top or bottom stays fully
        // visible.
        double y = Math.Clamp(_y, 1, ((FrameworkElement)AdornedElement).ActualHeight - 1);
        dc.DrawLine(Pen, new Point(4, y), new Point(w - 8, y));
        dc.DrawEllipse(Pen.Brush, null, new Point(5, y), 3.5, 3.5);
      }
    }
  }
}
