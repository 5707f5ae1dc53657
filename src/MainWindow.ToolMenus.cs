/*
 * Builds the Edit and Create tool menus, the favourites list, the program's shortcuts and the
 * layout tiles for the main window. Every tool entry goes through WhyNot, which turns a tool's
 * Needs and the current EditTarget into either null (usable) or a sentence explaining why not;
 * ToolItem shows that sentence as the tooltip of a disabled entry. Favourites live in
 * _data.Favorites and are compared case-insensitively; each change is saved, then pushed to the
 * stars on open panels and to the Explorer's Favorites section. Shortcuts are written through the
 * Windows Script Host COM object.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalvaVex;

public partial class MainWindow
{
    // ----- Layouts popup + the Edit / Create menus -------------------------------------

    /// <summary>Whether a selected thing allows a tool — null means yes, otherwise the reason why not.</summary>
    private string? WhyNot(EditTool tool, EditTarget? t)
    {
        // The reason is chosen in order: no selection, then a web address, then a picture, with a
        // generic fallback for any other target that isn't an editable video.
        var noVideo = t == null ? "Select a video first."
            : t.IsUrl   ? "Web videos can't be edited. Select a video file first."
            : t.IsImage ? "This is for videos, and a picture is selected."
                        : "Select a video first.";
        // A target that exists but isn't an image gets the "video is selected" wording; no
        // selection gets the plain prompt.
        var noPic = t is { IsImage: false } ? "This is for pictures, and a video is selected. Click a picture first."
                                            : "Select a picture first.";
        // VideoOrNone and Picture also accept no selection, while Video does not. For example, a
        // Picture tool with a video selected returns the noPic text about a video being selected.
        // Printable also passes with nothing selected, as long as at least one picture panel is
        // open.
        return tool.Needs switch {
            Needs.Video       => t is { Video: true } ? null : noVideo,
            Needs.VideoOrNone => t == null || t.Video ? null : noVideo,
            Needs.Picture     => t == null || t.Picture ? null : noPic,
            Needs.Printable   => (t is { Picture: true } or { Panel: not null }) || (t == null && OpenPicturePanels().Any()) ? null : "Select a picture or a video first."
                                 ,
            _                 => null,
        };
    }

    /// <summary>One menu entry: greyed-and-explained when it can't be used, fixed the same way otherwise.</summary>
    private MenuItem ToolItem(EditTool tool, EditTarget? target)
    {
        var why = WhyNot(tool, target);
        // The entry is enabled only when WhyNot gave no reason; the action hands the target over
        // unchanged, so tools that accept no selection receive null.
        var m = ActionItem(tool.Text, () => tool.Open(target!), tool.Key, why == null);
        m.ToolTip = why ?? tool.Tip;
        // Without this, WPF would not show the explanation on a disabled item.
        ToolTipService.SetShowOnDisabled(m, true);
        return m;
    }

    /// <summary>The Edit / Create popups.</summary>
    private void EditMenu_Click(object sender, RoutedEventArgs e) => ShowMenuUnder(EditMenuButton, BuildToolMenu(false));
    private void CreateMenu_Click(object sender, RoutedEventArgs e) => ShowMenuUnder(CreateMenuButton, BuildToolMenu(true));

    private ContextMenu BuildToolMenu(bool create)
    {
        var menu = new ContextMenu();
        // While an edit runs, the Edit popup shows only its progress and a way to cancel; the
        // Create popup still lists its tools.
        if (IsEditing && !create)
        {
            menu.Items.Add(new MenuItem { Header = _editProgress, IsEnabled = false });
            // _editCts may be null, in which case Cancel does nothing.
            menu.Items.Add(ActionItem("Cancel", () => _editCts?.Cancel()));
            return menu;
        }
        var target = SelectedTarget;
        // The heading is disabled so it can't be clicked, and trimmed to 340 wide so long file
        // names end in an ellipsis.
        menu.Items.Add(new MenuItem { Header = new TextBlock {
            Text = DescribeTarget(target), MaxWidth = 340, TextTrimming = TextTrimming.CharacterEllipsis } , IsEnabled = false });
        // Tools of one kind are grouped by their Group value, and each group is preceded by a
        // separator, including the first one under the heading.
        foreach (var group in EditTools.Where(t => t.Create == create).GroupBy(t => t.Group))
        {
            menu.Items.Add(new Separator());
            foreach (var tool in group) menu.Items.Add(ToolItem(tool, target));
        }
        // Offered only when two or more picture panels are open; the panels are looked up again
        // when the entry is clicked.
        if (!create && OpenPicturePanels().Skip(1).Any())
            menu.Items.Add(ActionItem("Print all open pictures…",
                () => OpenPrint(OpenPicturePanels().Select(PicOf))));
        var ws = EditWindows.ToList();
        // Open edit windows are listed at the end of the Edit popup so one can be brought to the
        // front.
        if (ws.Count > 0 && !create)
        {
            menu.Items.Add(new Separator());
            foreach (var win in ws)
                menu.Items.Add(new MenuItem { Header = new TextBlock {
                    Text = win.Title } }.Does(() => BringUp(win)));
        }
        return menu;
    }

    /// <summary>The heading the two popups show above their tools: what they'd do to — or with.</summary>
    private static string DescribeTarget(EditTarget? t)
        => t == null ? "Nothing selected"
         : t.IsUrl   ? "Selected: a web video"
         :             $"Selected {(t.IsImage ? "picture" : "video")}: {Path.GetFileName(t.Path)}";

    /// <summary>Fill <paramref name="menu"/> with the tools, for a panel (<paramref name="onPanel"/>,
    /// dropping what that panel's own small menu already has) or a video in Explorer.</summary>
    private void FillToolMenu(ItemsControl menu, EditTarget target, bool create, bool onPanel = false)
    {
        foreach (var t in EditTools.Where(t => t.Create == create))
        {
            // Tools that need nothing are left out of these per-item menus, except "Join videos…"
            // when the target is a video.
            if (t.Needs == Needs.Nothing && !(t.Text == "Join videos…" && target.Video)) continue;
            // On a panel, these three are skipped because the panel's own menu already offers
            // them.
            if (onPanel && t.Text is "Edit picture…" or "Edit video…" or "Print…") continue;
            // Only usable tools are added here; nothing is shown greyed out.
            if (WhyNot(t, target) == null) menu.Items.Add(ToolItem(t, target));
        }
    }

    /// <summary>An "Edit" submenu for a video in Explorer (works on the file itself, not a panel).</summary>
    private MenuItem LibraryToolMenu(string path, bool create)
    {
        var root = new MenuItem { Header = create ? "Create" : "Edit" };
        // A placeholder child makes the item open as a submenu; it is replaced when the submenu
        // opens.
        root.Items.Add(new MenuItem { Header = "…" });
        root.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened bubbles up from nested submenus, so only the root's own opening
            // rebuilds the list.
            if (e.OriginalSource != (object)root) return;
            root.Items.Clear();
            // The file is checked each time the submenu opens, so a file deleted since the
            // Explorer was drawn gets a note instead of tools.
            if (!File.Exists(path))
            {
                root.Items.Add(new MenuItem { Header = "The file isn't there any more", IsEnabled = false });
                return;
            }
            FillToolMenu(root, new EditTarget(path, IsImageFile(path), false, null, true), create);
        };
        return root;
    }

    // ----- Favorites -------------------------------------------------------------------

    /// <summary>Whether <paramref name="path"/> is a favourite.</summary>
    private bool IsFavorite(string path)
        => _data.Favorites.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Add or remove <paramref name="path"/>, keep the star and the Explorer list together.</summary>
    private void ToggleFavorite(string path)
    {
        var add = !IsFavorite(path);
        // Removing takes out every case-insensitive match, so duplicates that differ only in
        // letter case go together.
        if (add) _data.Favorites.Add(path);
        else _data.Favorites.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        SaveData();
        // Every open panel showing this file gets its star updated, not just the one that was
        // clicked.
        foreach (var p in _panels.Where(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            p.SetFavorite(add);
        RebuildFavorites();
        ShowMessage((add ? "Added to favorites: " : "Removed from favorites: ") + Path.GetFileName(path));
    }

    /// <summary>Rebuild the Explorer's Favorites section from the saved list (ones that are gone are still listed, faint).</summary>
    private void RebuildFavorites()
    {
        // The Explorer section may not exist yet; in that case only the saved list changes.
        if (_favoritesRoot == null) return;
        _favoritesRoot.Items.Clear();
        foreach (var path in _data.Favorites)
        {
            var item = MakeFileItem(path, null);
            // Missing files stay in the list but are drawn faint, with the full path and a note as
            // the tooltip.
            if (!File.Exists(path)) { item.Opacity = 0.45; item.ToolTip = path + "\n(file not found)"; }
            _favoritesRoot.Items.Add(item);
        }
        if (_data.Favorites.Count == 0)
            _favoritesRoot.Items.Add(MakeNote("Click ☆ on a video (or Ctrl+D) to add it"));
        // The header is expected to be a StackPanel with the label text as its second child; the
        // count is shown only when the list isn't empty.
        if (((StackPanel)_favoritesRoot.Header).Children[1] is TextBlock label)
            label.Text = _data.Favorites.Count == 0 ? "Favorites" : $"Favorites ({_data.Favorites.Count})";
    }

    /// <summary>Open every favourite that exists and isn't on screen yet, in the current layout.</summary>
    private void OpenAllFavorites()
    {
        // Missing files and files already shown in a panel are skipped, so calling this twice
        // opens nothing new the second time.
        var toOpen = _data.Favorites.Where(f => File.Exists(f) && !_panels.Any(p =>
            string.Equals(p.FilePath, f, StringComparison.OrdinalIgnoreCase))).ToList();
        // When OkToOpen declines the count, nothing is opened at all.
        if (!OkToOpen(toOpen.Count)) return;
        foreach (var f in toOpen) OpenVideo(f);
        // The layout is applied again so the new panels fit it; with no layout chosen, the default
        // LayoutKind is used.
        ApplyLayout(_layout.GetValueOrDefault());
    }

    // ----- Desktop and Start-menu shortcuts -------------------------------------------

    private static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "calvaVex.lnk");
    /// <summary>
    /// Both shortcuts use the same file name, so making them again replaces the earlier ones.
    /// </summary>
    private static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "calvaVex.lnk");

    /// <summary>Ask how (or whether) to add calvaVex shortcuts, then make them.</summary>
    private void ShowShortcutOptions()
    {
        // A missing process path becomes empty and fails the check below, as does running under a
        // host such as dotnet.exe.
        var exe = Environment.ProcessPath ?? "";
        if (!exe.EndsWith("calvaVex.exe", StringComparison.OrdinalIgnoreCase))
        {
            ShowMessage("Shortcuts can only be made when calvaVex is started from calvaVex.exe.");
            return;
        }
        var onStart = File.Exists(StartMenuLink);
        var onDesktop = File.Exists(DesktopLink);
        // Yes makes both shortcuts, No makes only the Start-menu one, and Cancel stops. The
        // message notes any existing shortcut so the user knows it will be overwritten.
        var r = MessageBox.Show(this,
            "Make shortcuts to calvaVex?\n\nYes — Start menu and desktop\nNo — Start menu only\nCancel — do nothing\n\n" +
            "They open:\n" + exe + "\n\n" +
            (onStart || onDesktop
                ? "(There's already one " + (onStart && onDesktop ? "in both places" : onStart ? "in the Start menu" : "on the desktop") + "; it will be updated.)\n"
                : "") + "If you move the calvaVex folder later, make them again.",
            "Shortcuts", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Cancel) return;
        try
        {
            // The Start-menu shortcut is made for both Yes and No; an exception from either
            // shortcut is reported below instead of propagating.
            MakeShortcut(StartMenuLink, exe);
            if (r == MessageBoxResult.Yes) MakeShortcut(DesktopLink, exe);
            ShowMessage(r == MessageBoxResult.Yes
                ? "Added calvaVex to the Start menu and the desktop."
                : "Added calvaVex to the Start menu.");
        }
        catch (Exception ex) { ShowMessage("Couldn't make the shortcut: " + ex.Message); }
    }

    /// <summary>Write a Windows shortcut by driving the Windows Script Host (no extra references needed).</summary>
    internal static void MakeShortcut(string link, string exe)
    {
        // The shell object is found by ProgID and used through dynamic dispatch, so no interop
        // assembly is referenced.
        var type = Type.GetTypeFromProgID("WScript.Shell")
                   ?? throw new InvalidOperationException("Windows Script Host isn't available.");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            // CreateShortcut also opens an existing .lnk at that path, so Save overwrites it.
            dynamic sc = shell.CreateShortcut(link);
            sc.TargetPath = exe;
            sc.WorkingDirectory = Path.GetDirectoryName(exe)!;
            // The ",0" suffix picks the first icon embedded in the exe.
            sc.IconLocation = exe + ",0";
            sc.Description = "Watch many videos and pictures at once, record, edit and make things";
            sc.Save();
            Marshal.FinalReleaseComObject(sc);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>The layout tiles on the View tab, built from <see cref="LayoutOrder"/>.</summary>
    private void BuildLayoutTiles()
    {
        // Both the panel and the lookup are cleared so rebuilding doesn't duplicate tiles.
        LayoutTiles.Children.Clear();
        _layoutTiles.Clear();
        foreach (var k in LayoutOrder)
        {
            // Tiles on the View tab need nothing after the layout is chosen, so the callback is
            // empty.
            var tile = MakeLayoutTile(k, () => { });
            _layoutTiles[k] = tile;
            LayoutTiles.Children.Add(tile);
        }
        // Sets each tile's highlight to match the current layout.
        UpdateLayoutTiles();
    }

    /// <summary>A tile for one layout; <paramref name="after"/> runs once the layout has been chosen.</summary>
    private Button MakeLayoutTile(LayoutKind kind, Action after)
    {
        // The highlight is set only once, when the tile is made; a null _layout leaves every tile
        // off. Layouts with a main video mention in their tooltip that clicking again rotates it.
        var b = new Button {
            Style = (Style)FindResource("ToolButton"), Width = 82,
            Margin = new Thickness(0, 0, 3, 3), Padding = new Thickness(4, 6, 4, 4),
            Background = _layout == kind ? TileOn : TileOff,
            ToolTip = Layouts.HasMain(kind)
                ? Layouts.DisplayName(kind) + " — click again to make the next video the main one (N)"
                : Layouts.DisplayName(kind),
        };
        var stack = new StackPanel();
        stack.Children.Add(LayoutPicture(kind));
        // "Filmstrip " is shortened to "Strip " so names fit the 82-wide tile.
        stack.Children.Add(new TextBlock {
            Text = Layouts.DisplayName(kind).Replace("Filmstrip ", "Strip "),
            FontSize = 11, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        b.Content = stack;
        // The layout is selected first, then the caller's follow-up runs.
        b.Click += (_, _) => { SelectLayout(kind); after(); };
        return b;
    }
}
