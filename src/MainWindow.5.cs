/*
 * Menus, pop-out windows, playlists, the recording panel and the saved-recording dialog are each
 * backed by a small class. Each class holds the values its handlers need, such as the owning
 * window, a panel or a path, and forwards clicks and events to MainWindow or VideoPanel methods.
 * Recording settings are written into owner._data by setters, and the toggle or choice that calls
 * a setter then saves. Webcam placement is stored as fractions of the free canvas space. A pop-out
 * window records its normal bounds, and a user close becomes a put-back of its panel.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;

namespace CalvaVex;

public partial class MainWindow : Window
{
    private sealed partial class kc
    {
        /// <summary>
        /// Builds the view part of a panel's menu. Pictures get zoom, rotation and details entries,
        /// and videos get whatever AddVideoLookItems adds. Every panel then gets fill-frame,
        /// followed by entries that depend on whether it is popped out. Each bound method is
        /// wrapped in a delegate once and kept in a field (cyn, cyo and so on), so later fills pass
        /// the same delegate instance to cza instead of allocating a new one.
        /// </summary>
        public void FillViewItems()
        {
            if (panel.IsImage)
            {
                string header = "Zoom in";
                Action obj;
                if ((obj = cyn) == null)
                {
                    obj = (cyn = new Action(ZoomIn));
                }
                cza(header, obj, "+ / wheel");
                string header2 = "Zoom out";
                Action obj2;
                if ((obj2 = cyo) == null)
                {
                    obj2 = (cyo = new Action(ZoomOut));
                }
                // Zoom out and whole picture pass panel.IsZoomed as the last argument to cza,
                // while zoom in does not.
                cza(header2, obj2, "−", panel.IsZoomed);
                cza("Whole picture", panel.ResetZoom, "0", panel.IsZoomed);
                string header3 = "Rotate right";
                Action obj3;
                if ((obj3 = cyp) == null)
                {
                    obj3 = (cyp = new Action(RotateRight));
                }
                cza(header3, obj3, "R");
                string header4 = "Rotate left";
                Action obj4;
                if ((obj4 = cyq) == null)
                {
                    obj4 = (cyq = new Action(RotateLeft));
                }
                cza(header4, obj4, "Shift+R");
                cza("Details (size, date, camera)", panel.ToggleDetails, "I");
            }
            else
            {
                cyc.AddVideoLookItems(into, panel);
            }
            // Fill-frame applies to pictures and videos alike, so it sits outside the IsImage
            // branch and goes through czc with the panel's current FillFrame value.
            string header5 = "Fill the panel (crop the edges)";
            bool fillFrame = panel.FillFrame;
            Action<bool> val;
            if ((val = cyr) == null)
            {
                val = (cyr = new Action<bool>(SetFillFrame));
            }
            czc(header5, fillFrame, val, "F");
            czb();
            // A docked panel gets maximize, pop-out, optional make-main and bring-to-front
            // entries. A popped-out panel gets put-back and keep-on-top entries instead.
            if (!panel.IsPoppedOut)
            {
                // The MainPanelChoice is created before the layout check, but MakeMain is offered
                // only if a layout is set, that layout has a main slot, and this panel is not
                // already _featured.
                MainPanelChoice choice = new MainPanelChoice();
                choice.owner = this;
                cza("Maximize in the window / restore", panel.ToggleMaximize);
                string header6 = "Open in its own window";
                Action obj5;
                if ((obj5 = cys) == null)
                {
                    obj5 = (cys = new Action(PopOut));
                }
                cza(header6, obj5);
                if (cyc._layout.HasValue)
                {
                    choice.layout = cyc._layout.Value;
                    if (Layouts.HasMain(choice.layout) && panel != cyc._featured)
                    {
                        cza("Make this the main one", choice.MakeMain);
                    }
                }
                string header7 = "Bring to front";
                Action obj6;
                if ((obj6 = cyt) == null)
                {
                    obj6 = (cyt = new Action(BringToFront));
                }
                cza(header7, obj6);
            }
            else
            {
                string header8 = "Put back into the main window";
                Action obj7;
                if ((obj7 = cyu) == null)
                {
                    obj7 = (cyu = new Action(PutBack));
                }
                cza(header8, obj7);
                string label = "Keep on top of other windows";
                Window popWindow = panel.PopWindow;
                // With no pop window the keep-on-top check shows as off. SetTopmost then does
                // nothing, because it also tests for null.
                bool flag;
                if (popWindow != null)
                {
                    bool topmost = popWindow.Topmost;
                    flag = topmost;
                }
                else
                {
                    flag = false;
                }
                bool current = flag;
                Action<bool> obj8;
                if ((obj8 = cyv) == null)
                {
                    obj8 = (cyv = new Action<bool>(SetTopmost));
                }
                czc(label, current, obj8);
            }
        }

        public void ZoomIn()
        {
            panel.ZoomBy(1.25);
        }

        public void ZoomOut()
        {
            // 0.8 is the reciprocal of 1.25, so one zoom in followed by one zoom out passes
            // factors whose product is exactly 1.
            panel.ZoomBy(0.8);
        }

        public void RotateRight()
        {
            panel.Rotate(90);
        }

        public void RotateLeft()
        {
            panel.Rotate(-90);
        }

        public void SetFillFrame(bool on)
        {
            panel.FillFrame = on;
        }

        public void PopOut()
        {
            cyc.PopOut(panel);
        }

        public void BringToFront()
        {
            cyc.Activate(panel, raise: true);
        }

        public void PutBack()
        {
            cyc.PutBack(panel);
        }

        public void SetTopmost(bool on)
        {
            Window popWindow = panel.PopWindow;
            if (popWindow != null)
            {
                popWindow.Topmost = on;
            }
        }

        /// <summary>
        /// Both tool fillers pass presets: true. The alone variant copies target with a record
        /// with-expression, setting Alone to true only for video panels, and leaves the original
        /// target unchanged.
        /// </summary>
        public void FillTools()
        {
            cyc.FillToolMenu(into, target, alone: false, presets: true);
        }

        public void FillToolsAlone()
        {
            cyc.FillToolMenu(into, target with
            {
                Alone = !panel.IsImage
            }, alone: true, presets: true);
        }

        /// <summary>
        /// URL panels skip the playlist, show-in-folder and file-management entries. Picture panels
        /// additionally get copy and external-viewer entries. The favourite header flips between
        /// add and remove according to IsFavorite(path) at fill time.
        /// </summary>
        public void FillFileItems()
        {
            cza(cyc.IsFavorite(path) ? "Remove from favorites" : "Add to favorites", ToggleFavorite, "Ctrl+D");
            if (!panel.IsUrl)
            {
                // The playlist submenu receives a one-element array, so its already-present check
                // looks only at this path.
                into.Items.Add(cyc.AddToPlaylistMenu(new string[1] { path }));
                cza("Show in folder", ShowInFolder);
            }
            if (panel.IsImage)
            {
                cza("Copy the picture", CopyPicture, "Ctrl+C");
                cza("Open in Windows' picture viewer", OpenInViewer);
            }
            if (!panel.IsUrl)
            {
                cyc.AddFileManagementItems(into, path);
            }
        }

        public void ToggleFavorite()
        {
            cyc.ToggleFavorite(path);
        }

        public void ShowInFolder()
        {
            cyc.ShowInFolder(path);
        }

        public void CopyPicture()
        {
            cyc.CopyPicture(path);
        }

        public void OpenInViewer()
        {
            cyc.OpenInViewer(path);
        }

        public void CloseVideo()
        {
            cyc.CloseVideo(panel);
        }
    }
    /// <summary>
    /// Holds the crop rectangle part and the open-picture count open, both used when the
    /// picture-tool entries are filled or run.
    /// </summary>
    private sealed class PictureToolMenu
    {
        public Rect part;

        public int open;

        public kc owner;
        public void OpenToolOnPart()
        {
            // CropBox.From may return null, in which case no box is passed. Otherwise the box is
            // turned by ShownRotation minus Rotation. For example, shown 180 and stored 90 turn it
            // by 90, and equal values turn it by 0.
            owner.cyc.OpenImageTool(new string[1] { owner.path }, owner.path, owner.panel.Rotation, CropBox.From(part)?.Turned(owner.panel.ShownRotation - owner.panel.Rotation));
        }

        public void FillToolItems()
        {
            kc obj = owner;
            string header = "This picture…";
            Action action = owner.cyd;
            if (action == null)
            {
                action = (owner.cyd = new Action(owner.czh));
            }
            obj.cza(header, action, "Ctrl+P");
            kc obj3 = owner;
            // The header carries the count, so open = 3 reads "All 3 open pictures…". The two
            // actions are cached on the owner in cyd and cye.
            string header2 = $"All {open} open pictures…";
            Action action2 = owner.cye;
            if (action2 == null)
            {
                action2 = (owner.cye = new Action(owner.czi));
            }
            obj3.cza(header2, action2);
        }
    }
    private sealed class MainPanelChoice
    {
        public LayoutKind layout;

        public kc owner;

        public void MakeMain()
        {
            // _featured is assigned first and the layout is applied afterwards, so ApplyLayout
            // runs after the new main panel is stored.
            owner.cyc._featured = owner.panel;
            owner.cyc.ApplyLayout(layout);
        }
    }
    /// <summary>
    /// Ties one pop-out window to its panel and owner for the window's event handlers.
    /// </summary>
    private sealed class PopOutScope
    {
        public PopOutWindow win;

        public MainWindow owner;

        public VideoPanel panel;

        public Action callback;

        public void RememberRect()
        {
            // Bounds are stored only in the Normal state after loading. Maximized or minimized
            // sizes and the sizes seen before layout never overwrite LastPopRect.
            if (win.WindowState == WindowState.Normal && win.IsLoaded)
            {
                owner._data.LastPopRect = new double[4] { win.Left, win.Top, win.ActualWidth, win.ActualHeight };
            }
        }

        public void OnLocationChanged(object a, EventArgs b)
        {
            RememberRect();
        }

        public void OnSizeChanged(object a, SizeChangedEventArgs b)
        {
            RememberRect();
        }

        public void OnLoaded(object a, RoutedEventArgs b)
        {
            RememberRect();
        }

        public void OnClosing(object a, System.ComponentModel.CancelEventArgs e)
        {
            // A user close is cancelled and turned into a put-back. The close proceeds when the
            // app itself is closing, or when the panel's PopWindow is no longer this window.
            // BeginInvoke runs PutBack after the closing handler has returned.
            if (!owner._closingApp && panel.PopWindow == win)
            {
                e.Cancel = true;
                owner.Dispatcher.BeginInvoke(new Action(PutBack));
            }
        }

        public void PutBack()
        {
            owner.PutBack(panel);
        }

        public void OnKeyDown(object a, KeyEventArgs e)
        {
            owner.PopWindowKey(panel, win, e);
        }

        public void OnActivated(object a, EventArgs b)
        {
            // Activation is forwarded only while the panel is still in _panels, so a window of a
            // removed panel does not activate it.
            if (owner._panels.Contains(panel))
            {
                owner.Activate(panel);
            }
        }
    }
    private sealed class EndActionMenu
    {
        public MenuItem root;

        public MainWindow owner;

        /// <summary>
        /// Adds a checkable item whose click calls set. The item's own check state is not
        /// synchronised with the other items here.
        /// </summary>
        public void AddCheck(string text, bool on, Action set)
        {
            MenuItem obj = new MenuItem
            {
                Header = text,
                IsCheckable = true,
                IsChecked = on
            };
            Action action = set;
            obj.Click += delegate
            {
                action();
            };
            root.Items.Add(obj);
        }

        /// <summary>
        /// The three setters never pass press and exit both as true, so at most one end action is
        /// chosen.
        /// </summary>
        public void SetPress()
        {
            owner.SetEndAction(press: true, exit: false);
        }

        public void SetExit()
        {
            owner.SetEndAction(press: false, exit: true);
        }

        public void SetNothing()
        {
            owner.SetEndAction(press: false, exit: false);
        }
    }
    private sealed class FileStepMenu
    {
        public ItemsControl menu;

        public VideoPanel panel;

        /// <summary>
        /// Wraps ActionItem so file-step entries are added to menu with the same header, action,
        /// gesture and enabled arguments.
        /// </summary>
        public void Add(string header, Action action, string gesture = null, bool enabled = true)
        {
            menu.Items.Add(ActionItem(header, action, gesture, enabled));
        }

        public void NextFile()
        {
            panel.StepFile(1);
        }

        public void PreviousFile()
        {
            panel.StepFile(-1);
        }
    }
    private sealed class CastMenu
    {
        public MainWindow owner;

        public ItemsControl target;

        public VideoPanel panel;

        /// <summary>
        /// changed is the handler subscribed to the cast and DLNA device events; HookClose removes
        /// it from both.
        /// </summary>
        public Action changed;
        public void Refill()
        {
            owner.FillCastItems(target, panel);
        }

        public void RefillLater()
        {
            // Dispatcher.BeginInvoke may be called from any thread, and Refill then runs on the
            // window's dispatcher after the event has returned.
            owner.Dispatcher.BeginInvoke(new Action(Refill));
        }

        public void HookClose(ContextMenu cm)
        {
            cm.Closed += delegate
            {
                CastDevices.Changed -= changed;
                DlnaDevices.Changed -= changed;
            };
        }
    }
    private sealed class CastMenuHook
    {
        public bool hooked;

        public CastMenu menu;

        public void OnLoaded(object a, RoutedEventArgs b)
        {
            // Loaded can fire more than once, and hooked makes sure the close handler is attached
            // only the first time.
            if (!hooked)
            {
                hooked = true;
                DependencyObject dependencyObject = menu.target;
                // Walks up the logical tree from the target until a ContextMenu is reached. If
                // none is found, the device handlers are never removed by this path.
                while (dependencyObject != null && !(dependencyObject is ContextMenu))
                {
                    dependencyObject = LogicalTreeHelperParent(dependencyObject);
                }

                if (dependencyObject is ContextMenu cm)
                {
                    menu.HookClose(cm);
                }
            }
        }
    }
    private sealed class PlaylistMenu
    {
        public MenuItem sub;

        public MainWindow owner;

        public IReadOnlyList<string> paths;

        /// <summary>
        /// Rebuilds the submenu from scratch on each open, with lists sorted by name under
        /// current-culture, case-insensitive ordering.
        /// </summary>
        public void Fill()
        {
            sub.Items.Clear();
            foreach (SavedList item in owner._data.Lists.OrderBy((SavedList l) => l.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                PlaylistEntry c = new PlaylistEntry();
                c.menu = this;
                c.list = item;
                // A list counts as present only when every path is already in it. With an empty
                // paths list, All returns true and every list is disabled.
                bool present = paths.All(new Func<string, bool>(c.Contains));
                MenuItem obj = new MenuItem
                {
                    Header = $"{c.list.Name}  ({c.list.Videos.Count})",
                    IsEnabled = !present,
                    ToolTip = (present ? "Already in this playlist" : null)
                };
                MenuItem menuItem = obj;
                if (present)
                {
                    // For example, "Trips  (12)" becomes "Trips  (12)  ✔" when all paths are
                    // already in the list.
                    menuItem.Header = obj.Header?.ToString() + "  ✔";
                }

                menuItem.Click += c.OnClick;
                sub.Items.Add(menuItem);
            }

            // The separator is added only when at least one list is shown, so an empty submenu
            // starts directly with "New playlist…".
            if (sub.Items.Count > 0)
            {
                sub.Items.Add(new Separator());
            }

            MenuItem menuItem2 = new MenuItem
            {
                Header = "New playlist…"
            };
            menuItem2.Click += OnNewPlaylist;
            sub.Items.Add(menuItem2);
        }

        public void OnNewPlaylist(object a, RoutedEventArgs b)
        {
            owner.AddToNewPlaylist(paths);
        }

        public void OnSubmenuOpened(object a, RoutedEventArgs e)
        {
            // SubmenuOpened is a routed event that also arrives from nested items. Refilling only
            // when the source is sub avoids rebuilding the menu for them.
            if (e.OriginalSource == sub)
            {
                Fill();
            }
        }
    }
    private sealed class PlaylistEntry
    {
        public SavedList list;

        public PlaylistMenu menu;

        public bool Contains(string p)
        {
            // Paths are compared with SamePath rather than plain string equality.
            return list.Videos.Any((SavedVideo v) => SamePath(v.Path, p));
        }

        public void OnClick(object a, RoutedEventArgs b)
        {
            menu.owner.AddToPlaylist(list, menu.paths);
        }
    }
    private sealed class ScheduledRecording
    {
        public DateTime at;

        public MainWindow owner;

        public bool region;

        public void OnTick(object a, EventArgs b)
        {
            // Each tick before at does nothing. At or after at, CancelSchedule runs first, and
            // nothing starts if a recording is already under way.
            if (!(DateTime.Now < at))
            {
                owner.CancelSchedule();
                if (!owner.IsRecording)
                {
                    // A region recording starts only when region is set and LastRegion returns a
                    // non-null selection. Otherwise an area recording starts.
                    if (region && owner.LastRegion() is { } selection)
                    {
                        owner.StartRegionRecordingAsync(selection);
                    }
                    else
                    {
                        owner.StartAreaRecordingAsync();
                    }
                }
            }
        }
    }
    private sealed class WebcamWindowScope
    {
        public Recording.WebcamView view;

        public MainWindow owner;

        public Window w;

        public void Place(ref lg g)
        {
            // g.at holds fractions of the free space. For example, a canvas 800 wide, a view 200
            // wide and at[0] = 0.5 give a left of 300. Math.Max keeps the view at 0 when it is
            // wider than the canvas.
            Canvas.SetLeft(view, Math.Max(0.0, (owner.OverlayCanvas.ActualWidth - view.Width) * g.at[0]));
            Canvas.SetTop(view, Math.Max(0.0, (owner.OverlayCanvas.ActualHeight - view.Height) * g.at[1]));
        }

        public void OnMouseDown(object a, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try
                {
                    // DragMove can throw, for example when the button is no longer down, and the
                    // error is ignored. It returns only after the drag ends, so the spot saved
                    // next is the final position.
                    w.DragMove();
                }
                catch
                {
                }

                owner._data.WebcamWindowSpot = new double[2] { w.Left, w.Top };
            }
        }

        public void OnClosed(object a, EventArgs b)
        {
            // _webcamWindow is cleared only if it still refers to this window, so a newer webcam
            // window is not dropped.
            if (owner._webcamWindow == w)
            {
                owner._webcamWindow = null;
            }
        }
    }
    private sealed class WebcamDrag
    {
        public MainWindow owner;

        public Recording.WebcamView v;

        public void OnMove(object s, MouseEventArgs m)
        {
            Point position = m.GetPosition(owner.OverlayCanvas);
            // Subtracts the grab offset, so the view keeps the same point under the cursor. The
            // result is clamped to the canvas, with the upper bound never below 0.
            double value = Math.Clamp(position.X - owner._webcamGrab.X, 0.0, Math.Max(0.0, owner.OverlayCanvas.ActualWidth - v.Width));
            double value2 = Math.Clamp(position.Y - owner._webcamGrab.Y, 0.0, Math.Max(0.0, owner.OverlayCanvas.ActualHeight - v.Height));
            Canvas.SetLeft(v, value);
            Canvas.SetTop(v, value2);
        }

        public void OnRelease(object s, MouseButtonEventArgs m)
        {
            v.MouseMove -= OnMove;
            v.MouseLeftButtonUp -= OnRelease;
            v.ReleaseMouseCapture();
            // Position is stored as a fraction of the free space, the same form Place multiplies
            // back. For example, left 300 with canvas 800 and view 200 gives 0.5. The result is 0
            // when there is no free space, which avoids dividing by zero.
            double num = ((owner.OverlayCanvas.ActualWidth > v.Width) ? (Canvas.GetLeft(v) / (owner.OverlayCanvas.ActualWidth - v.Width)) : 0.0);
            double num2 = ((owner.OverlayCanvas.ActualHeight > v.Height) ? (Canvas.GetTop(v) / (owner.OverlayCanvas.ActualHeight - v.Height)) : 0.0);
            owner._data.WebcamAreaSpot = new double[2] { num, num2 };
            owner.SaveData();
        }
    }
    private sealed class RecordPanel
    {
        public MainWindow owner;

        public Recording.RegionSelection last;

        public Grid grid;

        public bool compact;

        public void StartArea()
        {
            owner.StartAreaRecordingAsync();
        }

        public void StartRegion()
        {
            owner.StartRegionRecordingAsync();
        }

        public void StartScreen()
        {
            owner.StartScreenRecordingAsync();
        }

        public void OnRepeatRegion(object a, RoutedEventArgs b)
        {
            // The panel is closed before recording starts again with the remembered selection
            // last.
            owner.CloseRecordPanel();
            owner.StartRegionRecordingAsync(last);
        }

        public void AddRow(string label, UIElement control, string tip = null)
        {
            // count is the index of the first new row, taken before any row is added.
            int count = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            TextBlock textBlock = new TextBlock
            {
                Text = label,
                Foreground = PanelLabelBrush,
                Margin = new Thickness(0.0, 6.0, 12.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = tip
            };
            // Compact mode stacks the label and the control on two rows spanning both columns.
            // Otherwise they share one row, with the label in column 0 and the control in column
            // 1.
            if (compact)
            {
                textBlock.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
                Grid.SetRow(textBlock, count);
                Grid.SetColumnSpan(textBlock, 2);
                Grid.SetRow(control, count + 1);
                Grid.SetColumnSpan(control, 2);
                grid.Children.Add(textBlock);
                grid.Children.Add(control);
            }
            else
            {
                Grid.SetRow(textBlock, count);
                Grid.SetRow(control, count);
                Grid.SetColumn(control, 1);
                grid.Children.Add(textBlock);
                grid.Children.Add(control);
            }
        }

        /// <summary>
        /// These setters only change owner._data. Saving happens in the ToggleChoice or ChoiceItem
        /// that calls them.
        /// </summary>
        public void SetSoundArea(Recording.RecordingSound v)
        {
            owner._data.RecordSoundArea = v;
        }

        public void SetSoundRegion(Recording.RecordingSound v)
        {
            owner._data.RecordSoundRegion = v;
        }

        public void SetMic(string v)
        {
            // An empty id is stored as null.
            owner._data.RecordMicId = ((v.Length == 0) ? null : v);
        }

        public void SetDelay(int v)
        {
            owner._data.RecordDelay = v;
        }

        public void SetFps(int v)
        {
            owner._data.RecordFps = v;
        }

        public void SetQuality(string v)
        {
            owner._data.RecordQuality = v;
        }

        public void SetMaxWidth(int v)
        {
            owner._data.RecordMaxWidth = v;
        }

        public void SetCursorArea(bool v)
        {
            owner._data.RecordCursorArea = v;
        }

        public void SetCursorRegion(bool v)
        {
            owner._data.RecordCursorRegion = v;
        }

        public void SetRememberRegion(bool v)
        {
            owner._data.RecordRememberRegion = v;
        }

        public void SetMinimize(bool v)
        {
            owner._data.RecordMinimize = v;
        }

        public void SetClicks(bool v)
        {
            owner._data.RecordClicks = v;
        }

        public void SetHalo(bool v)
        {
            owner._data.RecordHalo = v;
        }

        /// <summary>
        /// The webcam setting is applied right away by showing or hiding the webcam, rather than
        /// being written to _data.
        /// </summary>
        public void SetWebcam(bool v)
        {
            if (v)
            {
                owner.ShowWebcamAsync();
            }
            else
            {
                owner.HideWebcam();
            }
        }

        public void SetStopAfter(int v)
        {
            owner._data.RecordStopAfter = v;
        }

        public void OpenFolder()
        {
            owner.CloseRecordPanel();
            owner.OpenRecordFolder();
        }

        public void ChooseFolder()
        {
            owner.CloseRecordPanel();
            Microsoft.Win32.OpenFolderDialog obj = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Save recordings to"
            };
            // The initial folder is set only if the current recording folder exists.
            if (Directory.Exists(owner.RecordFolder))
            {
                obj.InitialDirectory = owner.RecordFolder;
            }

            if (obj.ShowDialog(owner).GetValueOrDefault())
            {
                owner._data.RecordFolder = obj.FolderName;
                owner.SaveData();
                owner.RefreshTree();
                // The message reports owner.RecordFolder, which is read after the new value has
                // been stored.
                owner.ShowMessage("Recordings will be saved to " + owner.RecordFolder);
            }
        }

        public void ResetFolder()
        {
            // Storing null resets the folder. The message shows whatever RecordFolder now gives.
            owner._data.RecordFolder = null;
            owner.SaveData();
            owner.RefreshTree();
            owner.CloseRecordPanel();
            owner.ShowMessage("Recordings will be saved to " + owner.RecordFolder);
        }
    }
    /// <summary>
    /// Shared state for a set of mutually exclusive toggles, together with the setter they all
    /// call.
    /// </summary>
    private sealed class ToggleGroup<T>
    {
        public List<System.Windows.Controls.Primitives.ToggleButton> toggles;

        public Action<T> set;

        public MainWindow owner;
    }
    private sealed class ToggleChoice<T>
    {
        public System.Windows.Controls.Primitives.ToggleButton t;

        public T v;

        public ToggleGroup<T> group;

        public void OnClick(object a, RoutedEventArgs b)
        {
            foreach (System.Windows.Controls.Primitives.ToggleButton toggle in group.toggles)
            {
                // Only the clicked toggle stays checked, so the group acts like radio buttons. The
                // value is then set and saved.
                toggle.IsChecked = toggle == t;
            }

            group.set(v);
            group.owner.SaveData();
        }
    }
    private sealed class ChoiceMenu<T>
    {
        public Action<T> set;

        public MainWindow owner;
    }
    private sealed class ChoiceItem<T>
    {
        public T v;

        public ChoiceMenu<T> menu;

        /// <summary>
        /// Applies the item's value and saves right away.
        /// </summary>
        public void OnClick(object a, RoutedEventArgs b)
        {
            menu.set(v);
            menu.owner.SaveData();
        }
    }
    private sealed class SavedRecordingDialog
    {
        public string current;

        public TextBlock error;

        public TextBox name;

        public MainWindow owner;

        public Window dlg;

        public Button discard;

        /// <summary>
        /// MoveRecording returns a path and an error text. A non-null error is shown in the dialog
        /// and current stays the same. Only on success does current move to the new path.
        /// </summary>
        public bool MoveTo(string target)
        {
            (string path, string text) tuple = MoveRecording(current, target);
            (string, string) item = tuple;
            string item2 = tuple.Item2;
            if (item2 != null)
            {
                error.Text = item2;
                error.Visibility = Visibility.Visible;
                return false;
            }

            current = item.Item1;
            return true;
        }

        public string TypedPath()
        {
            // Keeps the recording's folder and uses the trimmed name with ".mp4". For example, a
            // name of " clip " gives clip.mp4 beside the current file.
            return Path.Combine(Path.GetDirectoryName(current), name.Text.Trim() + ".mp4");
        }

        public Button MakeButton(string text, string tip, Action a, bool isDefault = false)
        {
            Button obj = new Button
            {
                Content = text
            };
            obj.ToolTip = tip;
            obj.Style = (Style)owner.FindResource("DialogButton");
            obj.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
            obj.IsDefault = isDefault;
            Button button = obj;
            if (isDefault)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(58, 141, 222));
            }

            button.Click += delegate
            {
                a();
            };
            return button;
        }

        public void Save()
        {
            if (MoveTo(TypedPath()))
            {
                dlg.Close();
                owner.ShowMessage("Saved " + Path.GetFileName(current));
            }
        }

        public void SaveAndOpen()
        {
            if (MoveTo(TypedPath()))
            {
                dlg.Close();
                owner.OpenVideo(current);
            }
        }

        public void SaveAs()
        {
            Microsoft.Win32.SaveFileDialog obj = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save recording as"
            };
            obj.FileName = name.Text.Trim() + ".mp4";
            obj.DefaultExt = ".mp4";
            obj.Filter = "MP4 video|*.mp4";
            obj.InitialDirectory = Path.GetDirectoryName(current);
            obj.OverwritePrompt = true;
            Microsoft.Win32.SaveFileDialog saveFileDialog = obj;
            if (!saveFileDialog.ShowDialog(dlg).GetValueOrDefault())
            {
                return;
            }

            // OverwritePrompt has already asked the user. An existing target is deleted so the
            // move can take its place, unless it is the recording itself, compared by full path
            // without case. A failed delete leaves the dialog open with the error shown.
            if (File.Exists(saveFileDialog.FileName) && !string.Equals(Path.GetFullPath(saveFileDialog.FileName), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Delete(saveFileDialog.FileName);
                }
                catch (Exception ex)
                {
                    error.Text = "Can't replace that file: " + ex.Message;
                    error.Visibility = Visibility.Visible;
                    return;
                }
            }

            if (MoveTo(saveFileDialog.FileName))
            {
                dlg.Close();
                owner.ShowMessage("Saved " + current);
            }
        }

        public void ShowInFolder()
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + current + "\"")
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Deleting takes two clicks. The first click changes the button text, and the second
        /// deletes, because the text no longer equals "Discard".
        /// </summary>
        public void OnDiscard(object a, RoutedEventArgs b)
        {
            if ((string)discard.Content == "Discard")
            {
                discard.Content = "Really delete?";
                return;
            }

            try
            {
                File.Delete(current);
                dlg.Close();
                owner.ShowMessage("Recording deleted");
                owner.RefreshTree();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and the file remains.
                error.Text = "Couldn't delete: " + ex.Message;
                error.Visibility = Visibility.Visible;
            }
        }

        public void OnClosed(object a, EventArgs b)
        {
            // The tree is refreshed however the dialog closes, so renames, moves and deletes show
            // up.
            owner.RefreshTree();
        }

        public void OnLoaded(object a, RoutedEventArgs b)
        {
            // Selecting the whole name lets typing replace it at once.
            name.Focus();
            name.SelectAll();
        }

        public void OnKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                dlg.Close();
            }
        }
    }
    /// <summary>
    /// Lets a plain Action be attached as a RoutedEventHandler.
    /// </summary>
    private sealed class ClickAction
    {
        public Action a;

        public void OnClick(object b, RoutedEventArgs c)
        {
            a();
        }
    }
    private sealed partial class og
    {
        public MainWindow owner;

        public Window dlg;

        public IReadOnlyList<string> files;
    }
}
