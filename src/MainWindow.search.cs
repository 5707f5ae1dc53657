/*
 * Shows library search results by clearing the tree and adding one root node of matching media,
 * then a second root of saved lists whose names contain every search word. A null match list means
 * the search is still running and shows only a "Searching" title. A later call with the results
 * replaces it, because the tree is cleared first.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using Microsoft.Win32;
using Vortice.MediaFoundation;
using Whisper.net;
using Whisper.net.Ggml;
using Color = System.Windows.Media.Color;

namespace CalvaVex;

public partial class MainWindow
{
    /// <summary>Replace the tree with a flat list of matching media.</summary>
    private void ShowSearchResults(string text, List<string>? matches = null)
    {
        Tree.Items.Clear();
        // The title has three forms: null while searching, the cap when there are more than
        // MaxSearchResults hits, and the exact count otherwise. With 600 hits and the cap of 500 it
        // reads "(first 500)".
        string title = matches == null
            ? $"Searching for “{text}”…"
            : matches.Count > MaxSearchResults
                ? $"Videos matching “{text}” (first {MaxSearchResults})"
                : $"Videos matching “{text}” ({matches.Count})";
        TreeViewItem root = MakeItem("\uE721", title, null, NowPlayingBrush, bold: true);
        root.IsExpanded = true;
        if (matches != null)
        {
            foreach (string m in matches.Take(MaxSearchResults))
            {
                // Each entry shows its parent folder's name. For a path at a drive root the folder
                // name is null, and ?? turns it into an empty string.
                string folder = Path.GetFileName(Path.GetDirectoryName(m)) ?? "";
                root.Items.Add(MakeFileItem(m, $"{Path.GetFileName(m)}   ·  {folder}"));
            }
            // An empty result gets a note that depends on whether the library has any folders yet.
            if (matches.Count == 0)
                root.Items.Add(MakeNote(_data.Folders.Count == 0
                    ? "Add a folder to the library to search it"
                : "No videos match"));
        }
        Tree.Items.Add(root);

        // Saved lists are matched on their name: every search word must appear in it.
        string[] terms = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each word is matched without regard to case and in any order, so "beach trip" finds
        // "Trip to the Beach". An all-space search gives no terms, and All over no terms is true,
        // so every saved list matches.
        var listHits = _data.Lists.Where(l => terms.All(
            t => l.Name.Contains(t, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // The saved-lists section is added only when at least one list matches.
        if (listHits.Count != 0)
        {
            TreeViewItem listsRoot = MakeItem("\uE8FD", $"Saved lists matching “{text}” ({listHits.Count})", null, ListBrush, bold: true);
            listsRoot.IsExpanded = true;
            foreach (var l in listHits) listsRoot.Items.Add(MakeListItem(l));
            Tree.Items.Add(listsRoot);
        }
    }
}
