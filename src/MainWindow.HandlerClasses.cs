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
    private sealed partial class PanelMenuBuilder
    {
        /// <summary>
        /// Builds the view part of a panel's menu. Pictures get zoom, rotation and details entries,
        /// and videos get whatever AddVideoLookItems adds. Every panel then gets fill-frame,
        /// followed by entries that depend on whether it is popped out.
        /// </summary>
        public void FillViewItems()
        {
            if (panel.IsImage)
            {
                AddAction("Zoom in", ZoomIn, "+ / wheel");
                // Zoom out and whole picture pass panel.IsZoomed as the last argument to AddAction,
                // while zoom in does not.
                AddAction("Zoom out", ZoomOut, "−", panel.IsZoomed);
                AddAction("Whole picture", panel.ResetZoom, "0", panel.IsZoomed);
                AddAction("Rotate right", RotateRight, "R");
                AddAction("Rotate left", RotateLeft, "Shift+R");
                AddAction("Details (size, date, camera)", panel.ToggleDetails, "I");
            }
            else
            {
                main.AddVideoLookItems(into, panel);
            }
            // Fill-frame applies to pictures and videos alike, so it sits outside the IsImage
            // branch and goes through AddCheck with the panel's current FillFrame value.
            AddCheck("Fill the panel (crop the edges)", panel.FillFrame, SetFillFrame, "F");
            AddSeparator();
            // A docked panel gets maximize, pop-out, optional make-main and bring-to-front
            // entries. A popped-out panel gets put-back and keep-on-top entries instead.
            if (!panel.IsPoppedOut)
            {
                // The MainPanelChoice is created before the layout check, but MakeMain is offered
                // only if a layout is set, that layout has a main slot, and this panel is not
                // already _featured.
                MainPanelChoice choice = new MainPanelChoice();
                choice.owner = this;
                AddAction("Maximize in the window / restore", panel.ToggleMaximize);
                AddAction("Open in its own window", PopOut);
                if (main._layout.HasValue)
                {
                    choice.layout = main._layout.Value;
                    if (Layouts.HasMain(choice.layout) && panel != main._featured)
                    {
                        AddAction("Make this the main one", choice.MakeMain);
                    }
                }
                AddAction("Bring to front", BringToFront);
            }
            else
            {
                AddAction("Put back into the main window", PutBack);
                // With no pop window the keep-on-top check shows as off. SetTopmost then does
                // nothing, because it also tests for null.
                AddCheck("Keep on top of other windows", panel.PopWindow?.Topmost ?? false, SetTopmost);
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
            main.PopOut(panel);
        }

        public void BringToFront()
        {
            main.Activate(panel, raise: true);
        }

        public void PutBack()
        {
            main.PutBack(panel);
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
        /// Both tool fillers pass onPanel: true. The alone variant copies target with a record
        /// with-expression, setting Alone to true only for video panels, and leaves the original
        /// target unchanged.
        /// </summary>
        public void FillTools()
        {
            main.FillToolMenu(into, target, create: false, onPanel: true);
        }

        public void FillToolsAlone()
        {
            main.FillToolMenu(into, target with
            {
                Alone = !panel.IsImage
            }, create: true, onPanel: true);
        }

        /// <summary>
        /// URL panels skip the playlist, show-in-folder and file-management entries. Picture panels
        /// additionally get copy and external-viewer entries. The favourite header flips between
        /// add and remove according to IsFavorite(path) at fill time.
        /// </summary>
        public void FillFileItems()
        {
            AddAction(main.IsFavorite(path) ? "Remove from favorites" : "Add to favorites", ToggleFavorite, "Ctrl+D");
            if (!panel.IsUrl)
            {
                // The playlist submenu receives a one-element array, so its already-present check
                // looks only at this path.
                into.Items.Add(main.AddToPlaylistMenu(new string[1] { path }));
                AddAction("Show in folder", ShowInFolder);
            }
            if (panel.IsImage)
            {
                AddAction("Copy the picture", CopyPicture, "Ctrl+C");
                AddAction("Open in Windows' picture viewer", OpenInViewer);
            }
            if (!panel.IsUrl)
            {
                main.AddFileManagementItems(into, path);
            }
        }

        public void ToggleFavorite()
        {
            main.ToggleFavorite(path);
        }

        public void ShowInFolder()
        {
            main.ShowInFolder(path);
        }

        public void CopyPicture()
        {
            main.CopyPicture(path);
        }

        public void OpenInViewer()
        {
            main.OpenInViewer(path);
        }

        public void CloseVideo()
        {
            main.CloseVideo(panel);
        }
    }
    /// <summary>
    /// Holds the crop rectangle part and the open-picture count openCount, both used when the
    /// picture-tool entries are filled or run.
    /// </summary>
    private sealed class PictureToolMenu
    {
        public Rect part;

        public int openCount;

        public PanelMenuBuilder owner;
        public void OpenToolOnPart()
        {
            // CropBox.From may return null, in which case no box is passed. Otherwise the box is
            // turned by ShownRotation minus Rotation. For example, shown 180 and stored 90 turn it
            // by 90, and equal values turn it by 0.
            owner.main.OpenImageTool(new string[1] { owner.path }, owner.path, owner.panel.Rotation, CropBox.From(part)?.Turned(owner.panel.ShownRotation - owner.panel.Rotation));
        }

        public void FillToolItems()
        {
            owner.AddAction("This picture…", owner.PrintThisPicture, "Ctrl+P");
            // The header carries the count, so openCount = 3 reads "All 3 open pictures…".
            owner.AddAction($"All {openCount} open pictures…", owner.PrintAllOpenPictures);
        }
    }
    private sealed class MainPanelChoice
    {
        public LayoutKind layout;

        public PanelMenuBuilder owner;

        public void MakeMain()
        {
            // _featured is assigned first and the layout is applied afterwards, so ApplyLayout
            // runs after the new main panel is stored.
            owner.main._featured = owner.panel;
            owner.main.ApplyLayout(layout);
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
                bool present = paths.All(c.Contains);
                MenuItem menuItem = new MenuItem
                {
                    Header = $"{c.list.Name}  ({c.list.Videos.Count})",
                    IsEnabled = !present,
                    ToolTip = (present ? "Already in this playlist" : null)
                };
                if (present)
                {
                    // For example, "Trips  (12)" becomes "Trips  (12)  ✔" when all paths are
                    // already in the list.
                    menuItem.Header = menuItem.Header?.ToString() + "  ✔";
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
            // firstRow is the index of the first new row, taken before any row is added.
            int firstRow = grid.RowDefinitions.Count;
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
                Grid.SetRow(textBlock, firstRow);
                Grid.SetColumnSpan(textBlock, 2);
                Grid.SetRow(control, firstRow + 1);
                Grid.SetColumnSpan(control, 2);
                grid.Children.Add(textBlock);
                grid.Children.Add(control);
            }
            else
            {
                Grid.SetRow(textBlock, firstRow);
                Grid.SetRow(control, firstRow);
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
            Microsoft.Win32.OpenFolderDialog dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Save recordings to"
            };
            // The initial folder is set only if the current recording folder exists.
            if (Directory.Exists(owner.RecordFolder))
            {
                dlg.InitialDirectory = owner.RecordFolder;
            }

            if (dlg.ShowDialog(owner).GetValueOrDefault())
            {
                owner._data.RecordFolder = dlg.FolderName;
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
        public System.Windows.Controls.Primitives.ToggleButton button;

        public T value;

        public ToggleGroup<T> group;

        public void OnClick(object a, RoutedEventArgs b)
        {
            foreach (System.Windows.Controls.Primitives.ToggleButton toggle in group.toggles)
            {
                // Only the clicked toggle stays checked, so the group acts like radio buttons. The
                // value is then set and saved.
                toggle.IsChecked = toggle == button;
            }

            group.set(value);
            group.owner.SaveData();
        }
    }
}
