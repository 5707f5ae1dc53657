/*
 * Adds to the main window the Library's tag groups, the actions on a single file (clipboard copy,
 * rename, copy or move to a folder, recycle, the shell menu), the trial and licence checks, and
 * the picture keys and open-count texts. Every change that moves or removes a file goes through
 * WithFileReleased. It closes each panel showing the file, retries the change while the player
 * lets go of it, carries over or forgets the saved favourites, recents, list entries, ratings and
 * tags, then reopens the panels where they were. Licence state is worked out again on every read,
 * from _license (set by StartLicensing and SetLicenseKey), the trial start and the last-seen time.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;

namespace CalvaVex;

public partial class MainWindow : Window
{
    // ----------------------------------------------------------------------
    // Tags — a second way to put videos in groups
    // ----------------------------------------------------------------------

    private TreeViewItem? BuildTagsNode()
    {
        // Flattens the path→tags map into (tag, path) pairs and groups them by tag ignoring case,
        // so "Live" and "live" make one group, spelled as met first. Example: {a.mp4: [Live, cat],
        // b.mp4: [live]} gives "cat (1)" then "Live (2)", since the ordering also ignores case.
        var tags = _data.Tags
            .SelectMany(kv => kv.Value.Select(t => (tag: t, path: kv.Key)))
            .GroupBy(x => x.tag, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // With no tags at all, the section is left out of the tree rather than shown empty.
        if (tags.Count == 0) return null;

        var parent = MakeItem("\uE8EC", $"Tags  ({tags.Count})", new SectionNode("Tags"), TagBrush);
        parent.IsExpanded = true;
        foreach (var g in tags)
        {
            // The count is the number of pairs in the group, so a file carrying the same tag twice
            // in different case counts twice.
            var sub = MakeItem("\uE8EC", $"{g.Key}  ({g.Count()})", new SectionNode("Tag:" + g.Key), TagBrush);

            foreach (var x in g.OrderBy(x => Path.GetFileName(x.path)))
            {
                var item = MakeFileItem(x.path);
                // A file that is gone from disk stays listed but dimmed; URLs are never checked.
                if (!IsUrl(x.path) && !File.Exists(x.path)) item.Opacity = 0.45;
                sub.Items.Add(item);
            }

            // The handlers below run only when the menu is clicked, and they use this tag and this
            // group's pairs as they were when the tree was built.
            var tag = g.Key;
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem("Open all", () =>
            {
                // OkToOpen is given the number of files first, so a large group can be refused
                // before anything opens. Afterwards the current layout is reapplied so the new
                // panels take their places.
                if (!OkToOpen(g.Count())) return;
                foreach (var x in g) OpenVideo(x.path, togglePause: false, playNow: true);
                if (_layout is { } laid) ApplyLayout(laid);
            }));
            menu.Items.Add(MenuItem("Remove this tag from everything", () =>
            {
                // Loops over a snapshot because entries left with no tags are removed from
                // _data.Tags inside the loop.
                foreach (var kv in _data.Tags.ToList())
                {
                    kv.Value.RemoveAll(x => string.Equals(x, tag, StringComparison.CurrentCultureIgnoreCase));
                    if (kv.Value.Count == 0) _data.Tags.Remove(kv.Key);
                }
                SaveData();
                RefreshTree();
            }));
            sub.ContextMenu = menu;
            parent.Items.Add(sub);
        }
        return parent;
    }

    // ----------------------------------------------------------------------
    // Copy / move / rename / delete
    // ----------------------------------------------------------------------

    /// The per-file things on every file's menu (and on every video while it's playing)
    private void AddFileManagementItems(ItemsControl menu, string path, bool library = false)
    {
        // Rating and tags apply to URLs too; everything after the return needs a file on disk.
        menu.Items.Add(BuildRatingMenu(path));
        menu.Items.Add(MenuItem("Tags…", () => EditTags(path)));
        if (IsUrl(path)) return;
        if (library)
        {
            menu.Items.Add(LibraryToolMenu(path, false));
            menu.Items.Add(LibraryToolMenu(path, true));
        }
        menu.Items.Add(new Separator());
        // InputGestureText only labels the item and binds no key; in the Library those keys arrive
        // through HandleLibraryKey.
        MenuAction("Copy the file", "Ctrl+C", () => CopyFileToClipboard(path));
        MenuAction("Rename…", "F2", () => RenameFile(path));
        MenuAction("Delete (to the Recycle Bin)…", "Delete", () => DeleteFile(path));
        MenuAction("Copy to…", "", () => MoveOrCopyFile(path, true));
        MenuAction("Move to…", "", () => MoveOrCopyFile(path, false));
        // the menu Windows itself puts on a file
        MenuAction("Windows' own menu…", "", () => ShowWindowsMenu(path));

        // Closes over the menu being filled, so each action lands in the same ItemsControl, in the
        // order called.
        void MenuAction(string header, string gesture, Action action)
        {
            var item = MenuItem(header, action);
            item.InputGestureText = gesture;
            menu.Items.Add(item);
        }
    }

    private bool StillThere(string path)
    {
        // Checked just before acting, because a file shown in the tree may have gone since the
        // tree was built.
        if (File.Exists(path)) return true;
        ShowMessage("That file isn't there any more: " + Path.GetFileName(path));
        return false;
    }

    private void CopyFileToClipboard(string path)
    {
        try
        {
            var data = new DataObject();
            // The clipboard gets a file-drop list holding only this path, the form a folder can
            // paste from.
            data.SetFileDropList(new StringCollection { path });
            // and "Copy", not "Move" — so it still goes somewhere after Paste
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
            // The second argument true keeps the data on the clipboard after the app exits.
            Clipboard.SetDataObject(data, true);
            ShowMessage("Copied — paste it into a folder: " + Path.GetFileName(path));
        }
        catch (Exception ex) { ShowMessage("Couldn't copy: " + ex.Message); }
    }

    /// The same menu Explorer has on right-click
    private void ShowWindowsMenu(string path)
    {
        // Queued at ContextIdle instead of being shown at once, so it runs only after the
        // dispatcher has finished its current input and layout work.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // "rename" and "delete" go through this app's own, so anything playing the file lets it go first
                if (ShellMenu.Show(this, path, verb =>
                {
                    // The callback returns true for the verbs this app carries out itself and
                    // false for any other verb; the tree is refreshed whenever Show returns true.
                    if (verb == "rename") RenameFile(path);
                    else if (verb == "delete") DeleteFile(path);
                    else return false;
                    return true;
                })) RefreshTree();
            }
            catch (Exception ex) { App.Log("Windows menu: " + ex); ShowMessage("Windows couldn't show its menu: " + ex.Message); }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// Delete, F2 and Ctrl+C on the Library's selected file — only while the Library has the keyboard
    private bool HandleLibraryKey(Key key, ModifierKeys mods)
    {
        // Returning false passes the key on. Only a selected file or picture node that isn't a URL
        // qualifies.
        if (!Tree.IsKeyboardFocusWithin) return false;
        var path = (Tree.SelectedItem as TreeViewItem)?.Tag switch { FileNode f => f.Path, ImageNode i => i.Path, _ => null };
        if (path is null || IsUrl(path)) return false;
        // mods == 0 means no modifier at all, so Shift+Delete or Ctrl+F2 end up at null.
        Action? act = key switch
        {
            Key.F2 when mods == 0 => () => RenameFile(path),
            Key.Delete when mods == 0 => () => DeleteFile(path),
            Key.C when mods == ModifierKeys.Control => () => CopyFileToClipboard(path),
            _ => null,
        };
        if (act is null) return false;
        // Once a key has matched, it counts as handled even if the file proved to be gone and
        // nothing ran.
        if (StillThere(path)) act();
        return true;
    }

    private void RenameFile(string path)
    {
        // The prompt starts with the name without its extension; a null or blank answer does
        // nothing.
        var typed = Prompt.Show(this, "Rename", "New name:", Path.GetFileNameWithoutExtension(path));
        if (string.IsNullOrWhiteSpace(typed)) return;
        typed = typed.Trim();
        if (typed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ShowMessage(@"A name can't contain \ / : * ? "" < > |");
            return;
        }
        // the file keeps its own extension unless a media one was typed
        if (!Path.HasExtension(typed) || !IsMediaFile(typed)) typed += Path.GetExtension(path);

        // For C:\v\clip.mp4, typing "holiday" gives holiday.mp4, and "holiday.mkv" stays .mkv when
        // IsMediaFile accepts it. "v1.2" becomes v1.2.mp4 unless .2 counts as media.
        var target = Path.Combine(Path.GetDirectoryName(path)!, typed);
        // An identical name stops here. A change only in letter case differs ordinally and goes
        // on; the next check lets it through even though File.Exists finds the file itself.
        if (string.Equals(target, path, StringComparison.Ordinal)) return;
        if (File.Exists(target) && !string.Equals(target, path, StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage("There's already a file called " + typed);
            return;
        }

        WithFileReleased(path, target, () => File.Move(path, target), "Renamed to " + typed);
    }

    private void MoveOrCopyFile(string path, bool copy)
    {
        var dlg = new OpenFolderDialog
        {
            Title = (copy ? "Copy " : "Move ") + Path.GetFileName(path) + " to…",
            InitialDirectory = Path.GetDirectoryName(path),
        };
        if (dlg.ShowDialog(this) != true) return;

        // The target keeps the file's own name, and choosing the file's own folder quietly does
        // nothing.
        var target = Path.Combine(dlg.FolderName, Path.GetFileName(path));
        if (string.Equals(Path.GetDirectoryName(path), dlg.FolderName, StringComparison.OrdinalIgnoreCase)) return;
        // The replace question is asked here, so both branches below can overwrite without asking
        // again.
        if (File.Exists(target)
            && MessageBox.Show(this, $"{Path.GetFileName(path)} is already in that folder. Replace it?",
                copy ? "Copy" : "Move", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        if (copy)
        {
            // Copies skip WithFileReleased: the source stays put, so no panel closes and nothing
            // saved about the file changes.
            try { File.Copy(path, target, overwrite: true); ShowMessage("Copied to " + dlg.FolderName); RefreshTree(); }
            catch (Exception ex) { ShowMessage("Couldn't copy: " + ex.Message); }
            return;
        }
        WithFileReleased(path, target, () => File.Move(path, target, overwrite: true), "Moved to " + dlg.FolderName);
    }

    /// <summary>
    /// Returns null when the person says no; otherwise it returns whether the file is gone
    /// afterwards. owner lets another window own the question and the recycle call.
    /// </summary>
    internal bool? DeleteFile(string path, Window? owner = null)
    {
        if (MessageBox.Show(owner ?? this, $"Move “{Path.GetFileName(path)}” to the Recycle Bin?",
                 "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return null;

        RecycleFile(path, owner);
        return !File.Exists(path);
    }

    /// <summary>
    /// A false from RecycleBin.Send becomes an IOException, so WithFileReleased reports it and, if
    /// the file was playing, retries it. A null newPath makes it forget the file.
    /// </summary>
    private void RecycleFile(string path, Window? owner = null) => WithFileReleased(path, null, () =>
    {
        if (!RecycleBin.Send(path, new WindowInteropHelper(owner ?? this).Handle))
            throw new IOException("Windows couldn't move it to the Recycle Bin.");
    }, "Moved to the Recycle Bin: " + Path.GetFileName(path));

    /// <summary>Moves a file for another window, as this window's own move does; gives what went
    /// wrong, or null.</summary>
    internal Exception? MoveFile(string path, string target) =>
        WithFileReleased(path, target, () => File.Move(path, target), "Moved to " + Path.GetDirectoryName(target));

    /// Move or delete, with anything playing the file let go first — the player has it open — and
    /// reopened afterwards where it was; gives what went wrong, or null
    private Exception? WithFileReleased(string path, string? newPath, Action change, string done)
    {
        // Paths are matched ignoring case, as Windows treats them.
        var players = _panels.Where(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase)).ToList();
        var was = new List<SavedVideo>();
        foreach (var p in players)
        {
            // RememberClosed appends the panel's saved state to _closed. That entry is taken
            // straight back off, so these panels don't count as closed videos, but their state is
            // kept for reopening.
            RememberClosed(p);
            was.Add(_closed[^1]);
            _closed.RemoveAt(_closed.Count - 1);
            // The pop-out window goes first, then the player shuts down and the panel leaves the
            // canvas and the list; a stale _active is cleared.
            ClosePopWindow(p);
            p.Shutdown();
            VideoCanvas.Children.Remove(p);
            _panels.Remove(p);
            if (_active == p) _active = null;
        }
        if (players.Count > 0) RebuildNowPlaying();      // anything else playing stays where it is

        Exception? failed = null;
        // Up to 12 tries, 150 ms apart, so at most 1.8 s of waiting. The retries happen only for
        // an IOException while a player had the file, giving it time to let go. Any other error,
        // or any error with nothing playing, stops at once.
        for (var i = 0; i < 12; i++)
        {
            try { change(); failed = null; break; }
            catch (IOException ex) when (players.Count > 0) { failed = ex; Thread.Sleep(150); }
            catch (Exception ex) { failed = ex; break; }
        }

        // Saved choices change only when the change succeeded: a move or rename carries them to
        // the new path, and a recycle drops them.
        if (failed is null && newPath is not null) ReplacePathEverywhere(path, newPath);
        if (failed is null && newPath is null) ForgetPath(path);

        foreach (var saved in was)
        {
            // On failure the panels reopen on the old path; on success they reopen on the new one.
            var target = failed is null ? newPath : path;
            if (target is null) continue;             // a file that's gone to the Recycle Bin isn't reopened
            // A width of 0 or less means no saved rectangle, so OpenVideo gets null for where. A
            // saved speed of 0 or less opens at 1.
            Rect? where = saved.Width > 0 ? new Rect(saved.X, saved.Y, saved.Width, saved.Height) : null;
            OpenVideo(target, where: where, volume: saved.Volume, muted: saved.Muted,
                startAt: saved.PositionSeconds, togglePause: false,
                speed: saved.Speed > 0 ? saved.Speed : 1, fill: saved.Fill, rotation: saved.Rotation,
                playNow: true);
        }
        // Reopened panels are added one by one, so the layout is applied once at the end to place
        // them all.
        if (_layout is { } laid) ApplyLayout(laid);
        SaveData();
        RefreshTree();
        ShowMessage(failed is null ? done : "Couldn't do that: " + failed.Message);
        return failed;
    }

    /// The person's choices about a file — favourites, recents, lists, ratings, tags — follow it
    /// through a move or a rename
    private void ReplacePathEverywhere(string oldPath, string newPath)
    {
        // Case is ignored for the lists, as in WithFileReleased.
        bool Same(string p) => string.Equals(p, oldPath, StringComparison.OrdinalIgnoreCase);

        for (var i = 0; i < _data.Favorites.Count; i++) if (Same(_data.Favorites[i])) _data.Favorites[i] = newPath;
        for (var i = 0; i < _data.Recent.Count; i++) if (Same(_data.Recent[i])) _data.Recent[i] = newPath;
        foreach (var list in _data.Lists)
            foreach (var v in list.Videos)
                if (Same(v.Path)) v.Path = newPath;
        // Ratings and Tags are keyed by path, so the entry moves to the new key. These lookups use
        // the dictionary's own comparer, not Same.
        if (_data.Ratings.Remove(oldPath, out var stars)) _data.Ratings[newPath] = stars;
        if (_data.Tags.Remove(oldPath, out var tags)) _data.Tags[newPath] = tags;
    }

    private void ForgetPath(string path)
    {
        // Saved lists keep their entries for a recycled file; only favourites, recents, ratings
        // and tags drop it.
        _data.Favorites.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _data.Recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _data.Ratings.Remove(path);
        _data.Tags.Remove(path);
    }

    // ----------------------------------------------------------------------
    // Licence and trial
    // ----------------------------------------------------------------------

    internal License.State LicenseState =>
        License.Evaluate(License.AppMajor, _license, TrialStart, _data.LicenseLastSeen, DateTime.UtcNow);

    /// <summary>
    /// Named after AppMajor, so each major version keeps its own trial start in _data.Trials and in
    /// the registry.
    /// </summary>
    private static string TrialName => "Trial" + License.AppMajor;

    private DateTime? TrialStart => _data.Trials.TryGetValue(TrialName, out var t) ? t : null;

    private void StartLicensing()
    {
        // The stored key is read even when AppMajor is below 1 and the rest is skipped.
        _license = License.Read(_data.LicenseKey);
        if (License.AppMajor < 1) return;       // no licences written yet — see License.AppMajor

        var now = DateTime.UtcNow;
        // Portable copies use only the data file; other copies, test runs with a data folder of
        // their own too, also keep the trial start under the current user's registry.
        var isCopy = !Folders.Portable;

        var start = TrialStart;
        if (isCopy)
        {
            var secondary = SavedTrialStart();
            // The earlier of the two starts wins. Example: the data says day 10 and the registry
            // says day 3, so the trial runs from day 3.
            if (secondary is { } s && (start is null || s < start))
                start = s;                       // and take the earlier date — it can only be the real one
        }
        // With neither one recorded, the trial starts now, and that start is written back to the
        // data.
        start ??= now;
        _data.Trials[TrialName] = start.Value;

        // LicenseLastSeen only moves forward: it is set to now when missing or earlier, and never
        // lowered.
        if (_data.LicenseLastSeen is null || _data.LicenseLastSeen < now)
            _data.LicenseLastSeen = now;
        SaveData();

        if (isCopy)
            try
            {
                // CreateSubKey opens or creates the key. The start is stored as its ticks in a
                // QWORD, the form SavedTrialStart reads back.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\calvaVex");
                key?.SetValue(TrialName, start.Value.Ticks, Microsoft.Win32.RegistryValueKind.QWord);
            }
            catch (Exception ex) { App.Log("Trial: " + ex.Message); }

        // three days or fewer left is worth mentioning
        {
            // A DaysLeft of 3 or less produces the notice, with "1 day" in the singular.
            var state = LicenseState;
            if (state.Kind == License.Kind.Trial && state.DaysLeft <= 3)
                ShowMessage((state.DaysLeft == 1 ? "1 day" : $"{state.DaysLeft} days") + " left in your free trial — see the Options menu.");
        }
    }

    /// <summary>The trial's start as last written to the registry.</summary>
    private static DateTime? SavedTrialStart()
    {
        try
        {
            // Anything but a positive long within DateTime's range, or any error while reading,
            // counts as no date. The ticks come back as UTC, to match the UtcNow they were taken
            // from.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\calvaVex");
            return key?.GetValue(TrialName) is long ticks && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks, DateTimeKind.Utc)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Takes a key only if it reads as one, and writes it down straight away.</summary>
    internal void SetLicenseKey(string text)
    {
        // When License.Read gives null, the current licence and stored key stay as they were; the
        // saved text is trimmed.
        var key = License.Read(text);
        if (key is null) return;
        _license = key;
        _data.LicenseKey = text.Trim();
        SaveData();
    }

    /// <summary>Opens the licence window first if what's being asked isn't in this copy yet — and returns whether
    /// it is now</summary>
    internal bool Licensed(string what)
    {
        // LicenseState is evaluated again after the dialog, so a key entered there counts at once.
        if (LicenseState.Everything) return true;
        new LicenseWindow(this, what).ShowDialog();
        return LicenseState.Everything;
    }

    /// <summary>An item in the main menu, where it's there at all.</summary>
    private void AddLicenseItem(ContextMenu menu)
    {
        var state = LicenseState;
        if (state.Kind == License.Kind.None) return;     // nothing to say yet
        // Licensed and Trial get their own wording; any other kind gets the buy item.
        menu.Items.Add(ActionItem(state.Kind switch
        {
            License.Kind.Licensed => "License…",
            License.Kind.Trial => "Free trial: " + (state.DaysLeft == 1 ? "1 day" : $"{state.DaysLeft} days") + " left — buy or enter a key…",
            _ => "★ Buy calvaVex or enter a key…",
        }, () => new LicenseWindow(this).ShowDialog()));
    }

    // ----------------------------------------------------------------------
    // Counts, slideshows and the picture keys
    // ----------------------------------------------------------------------

    private int VideoCount => _panels.Count(p => !p.IsImage);

    private int ImageCount => _panels.Count(p => p.IsImage);

    /// <summary>
    /// The active panel, but only when it is a local video; pictures and URLs give null.
    /// </summary>
    private VideoPanel? ActiveVideo => _active is { IsImage: false, IsUrl: false } ? _active : null;

    private List<VideoPanel> Docked => _panels.Where(p => !p.IsPoppedOut).ToList();

    /// <summary>
    /// Short form: 3 videos gives "3"; 1 picture alone gives "1 picture"; 2 and 1 give "2 videos, 1
    /// picture". Long form: "2 videos · 1 picture", and "0 videos" when only pictures are open.
    /// </summary>
    private string OpenCountText(bool @short = false)
    {
        var videos = VideoCount;
        var pictures = ImageCount;
        if (@short)
        {
            if (pictures == 0) return $"{videos}";
            if (videos == 0) return $"{pictures} picture{(pictures == 1 ? "" : "s")}";
            return $"{videos} video{(videos == 1 ? "" : "s")}, {pictures} picture{(pictures == 1 ? "" : "s")}";
        }
        var text = $"{videos} video{(videos == 1 ? "" : "s")}";
        if (pictures > 0) text += $" · {pictures} picture{(pictures == 1 ? "" : "s")}";
        return text;
    }

    private void SetSlideshowSeconds(double seconds)
    {
        // The setting is static, shared by every panel, so each open picture panel is told to
        // retime and the value is saved.
        VideoPanel.SlideshowSeconds = seconds;
        _data.SlideshowSeconds = seconds;
        SaveData();
        foreach (var p in _panels.Where(p => p.IsImage)) p.RefreshSlideshowTiming();
        ShowMessage($"Slideshows: a new picture every {seconds:0} seconds");
    }

    /// <summary>
    /// Returns true when the key was used on this picture panel; false leaves it for other
    /// handling.
    /// </summary>
    private bool HandlePictureKey(VideoPanel p, Key key, ModifierKeys mods)
    {
        switch (key)
        {
            case Key.PageUp:
            case Key.Left:
                p.ShowSibling(-1);
                return true;
            case Key.PageDown:
            case Key.Right:
                p.ShowSibling(1);
                return true;
            case Key.Home:
                p.ShowEnd(true);
                return true;
            case Key.End:
                p.ShowEnd(false);
                return true;
            case Key.Space:
                p.ToggleSlideshow();
                return true;
            case Key.R:
                // R turns the picture 90 degrees one way; Shift+R turns it 90 degrees the other
                // way.
                p.Rotate(mods.HasFlag(ModifierKeys.Shift) ? -90 : 90);
                return true;
            case Key.Add:
            case Key.OemPlus:
                // 1.25 and 0.8 are inverses, so zooming in once and out once returns to the same
                // zoom.
                p.ZoomBy(1.25);
                return true;
            case Key.Subtract:
            case Key.OemMinus:
                p.ZoomBy(0.8);
                return true;
            case Key.D0:
            case Key.NumPad0:
                p.ResetZoom();
                return true;
            case Key.F:
                p.ToggleFill();
                return true;
            case Key.P:
                p.ToggleAnimation();
                return true;
            case Key.I:
                p.ToggleDetails();
                return true;
            case Key.Delete:
                // Delete here closes the panel and leaves the file alone.
                CloseVideo(p);
                return true;
            case Key.N:
                RotateMain();
                return true;
            default:
                return false;
        }
    }

    private void ShowPanelMenu(VideoPanel panel, FrameworkElement target)
    {
        // A popped-out panel keeps focus in its own window; a docked one moves keyboard focus to
        // the canvas before the menu opens at the mouse.
        Activate(panel, focusCanvas: false);
        if (!panel.IsPoppedOut) VideoCanvas.Focus();
        var menu = BuildPanelMenu(panel);
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }
}
