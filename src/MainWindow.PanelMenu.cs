/*
 * The right-click menu of a panel, on the canvas and in Now Playing. BuildPanelMenu gathers it
 * through PanelMenuBuilder, which holds the panel, its path and edit target and the menu being filled: the view
 * entries (zoom, rotate, fill, pop-out), the playback, subtitle, adjust and cast entries of a video,
 * the edit and create tools, printing and "edit this part" for a picture, the file entries and close.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalvaVex;

public partial class MainWindow
{
    private ContextMenu BuildPanelMenu(VideoPanel panel)
    {
        var menu = new ContextMenu();
        var k = new PanelMenuBuilder
        {
            main = this, panel = panel, path = panel.FilePath, into = menu,
            target = new EditTarget(panel.FilePath, panel.IsImage, panel.IsUrl, panel, false),
        };
        k.FillViewItems();
        if (!panel.IsImage)
        {
            AddVideoPlaybackItems(menu, panel);
            k.AddAction("Add subtitles…", () => AddSubtitleFile(panel));
            k.AddAction("Adjust the picture…", () => ShowAdjustWindow(panel));
        }
        menu.Items.Add(CastMenu(panel));
        k.AddSeparator();
        // The panel's own tools, which its Edit submenu leaves out; a picture's Print submenu is below.
        foreach (var t in EditTools.Where(t => t.Text is "Edit picture…" or "Edit video…" || t.Text == "Print…" && !panel.IsImage))
            if (WhyNot(t, k.target) == null) menu.Items.Add(ToolItem(t, k.target));
        menu.Items.Add(k.Submenu("Edit", k.FillTools));
        menu.Items.Add(k.Submenu("Create", k.FillToolsAlone));
        if (panel.IsImage)
        {
            var print = new PictureToolMenu { owner = k, part = panel.VisiblePart, openCount = OpenPicturePanels().Count() };
            menu.Items.Add(k.Submenu("Print", print.FillToolItems));
            // A zoomed picture shows only a part of itself, which the picture editor can start from.
            if (panel.IsZoomed) k.AddAction("Edit the part that shows…", print.OpenToolOnPart);
        }
        k.AddSeparator();
        k.FillFileItems();
        k.AddSeparator();
        k.AddAction("Close", k.CloseVideo, "Ctrl+W");
        return menu;
    }

    private sealed partial class PanelMenuBuilder
    {
        /// <summary>The main window.</summary>
        public MainWindow main = null!;
        public VideoPanel panel = null!;
        public string path = "";
        /// <summary>The menu or submenu being filled.</summary>
        public ItemsControl into = null!;
        public EditTarget target = null!;

        /// <summary>Adds an action entry to the menu being filled.</summary>
        public void AddAction(string header, Action action, string? gesture = null, bool enabled = true)
            => into.Items.Add(ActionItem(header, action, gesture, enabled));

        /// <summary>Adds a separator, never two in a row.</summary>
        public void AddSeparator()
        {
            if (into.Items.Count > 0 && into.Items[^1] is not Separator) into.Items.Add(new Separator());
        }

        /// <summary>Adds a check entry to the menu being filled.</summary>
        public void AddCheck(string header, bool on, Action<bool> set, string? gesture = null)
        {
            var item = CheckItem(header, on, set);
            item.InputGestureText = gesture ?? "";
            into.Items.Add(item);
        }

        /// <summary>Prints this picture.</summary>
        public void PrintThisPicture() => main.OpenPrint([PicOf(panel)]);

        /// <summary>Prints all the open pictures.</summary>
        public void PrintAllOpenPictures() => main.OpenPrint(main.OpenPicturePanels().Select(PicOf));

        /// <summary>A submenu filled by <paramref name="fill"/> each time it opens.</summary>
        public MenuItem Submenu(string header, Action fill)
        {
            var sub = new MenuItem { Header = header };
            sub.Items.Add(new MenuItem { Header = "…" });
            sub.SubmenuOpened += (_, e) =>
            {
                if (e.OriginalSource != sub) return;
                sub.Items.Clear();
                var outer = into;
                into = sub;
                fill();
                into = outer;
            };
            return sub;
        }
    }
}
