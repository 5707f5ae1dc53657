/*
 * Left out of the build: these closure classes repeat code that the build holds elsewhere
 * (see the README). Menus, pop-out windows, playlists, the recording panel and the saved-recording dialog are each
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
