/*
 * MakeAsync asks for a destination, settles the actual folder with TargetIn, and refuses one that
 * a running copy uses, one inside the program's own folder, or one holding an installed copy. It
 * then runs CopyProgram on a worker thread. Errors are shown in a warning box rather than thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace CalvaVex;

/// <summary>
/// Makes a portable copy — the whole program folder into another folder (a USB stick) with a
/// portable.txt that makes it keep Data and My files there instead of in Windows' own folders.
/// </summary>
internal static class PortableCopy
{
    /// <summary>
    /// These top-level names hold the user's data rather than the program, so they are never copied
    /// over and never cleared from a destination.
    /// </summary>
    private static readonly string[] Keep = ["Data", "My files", "portable.txt"];

    public static async Task MakeAsync(Window owner, Action<string> say)
    {
        var picker = new OpenFolderDialog
        {
            Title = "Put the portable copy in… (e.g. your flash drive)"
        };
        if (picker.ShowDialog(owner) != true) return;

        string target = TargetIn(picker.FolderName);
        string full = Path.GetFullPath(target).TrimEnd('\\');
        if (RunningFrom(target))
        {
            Tell(owner, "calvaVex is running from that folder. Choose another, or close that copy first.");
            return;
        }
        // Both sides end in exactly one backslash, so a sibling such as …\calvaVex2 isn't taken
        // for a folder inside …\calvaVex.
        if ((full + "\\").StartsWith(Folders.AppFolder + "\\", StringComparison.OrdinalIgnoreCase))
        {
            Tell(owner, "That's inside calvaVex's own folder. Choose another.");
            return;
        }
        // A folder with calvaVex.exe but no portable.txt is an installed copy. One that has the
        // marker is an earlier portable copy, which gets updated in place.
        if (File.Exists(Path.Combine(full, "calvaVex.exe")) && !File.Exists(Path.Combine(full, "portable.txt")))
        {
            Tell(owner, "calvaVex is installed in that folder. Choose another for the portable copy.");
            return;
        }

        try
        {
            say("Making the portable copy…");
            // The copy runs off the UI thread, and the await brings any exception back into the
            // catch below.
            await Task.Run(() => CopyProgram(Folders.AppFolder, target, portable: true));
            say("Portable copy made in " + target);
            MessageBox.Show(owner,
                "Portable copy made in " + target + ".\n\nRun calvaVex.exe there. Its settings go in \"Data\" and your snapshots, recordings and other files in \"My files\", in that same folder.",
                "calvaVex", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Tell(owner, "Couldn't make the portable copy: " + ex.Message); }
    }

    private static void Tell(Window owner, string text) =>
        MessageBox.Show(owner, text, "calvaVex", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>An empty folder is used as is; a non-empty one gets a calvaVex folder in it.</summary>
    private static string TargetIn(string chosen)
    {
        // A missing or empty folder is used as chosen, and one already holding calvaVex.exe is
        // updated in place. Otherwise a subfolder is used: a flash drive E:\ that holds files gets
        // E:\calvaVex.
        if (!Directory.Exists(chosen) || !Directory.EnumerateFileSystemEntries(chosen).Any()) return chosen;
        if (File.Exists(Path.Combine(chosen, "calvaVex.exe"))) return chosen;
        return Path.Combine(chosen, "calvaVex");
    }

    private static bool RunningFrom(string folder)
    {
        string prefix = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        return Process.GetProcessesByName("calvaVex").Any(p =>
        {
            // A process whose module path can't be read counts as not running from the folder.
            try { return p.MainModule?.FileName?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true; }
            catch { return false; }
        });
    }

    /// <summary>
    /// rel starts with its top-level name, so only top-level names such as an unins… file match the
    /// second test, while .pdb files match at any depth.
    /// </summary>
    private static bool Skip(string rel) => rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
        || rel.StartsWith("unins", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The program folder into another, every file that belongs to the program — but not Data, My files,
    /// the portable marker, debug symbols or the uninstaller. A portable copy gets the marker; any other
    /// copy loses it.
    /// </summary>
    private static void CopyProgram(string from, string to, bool portable)
    {
        Directory.CreateDirectory(to);

        // A folder that already holds the program: everything in it but Data, My files and the
        // marker is cleared first.
        bool sameProgram = File.Exists(Path.Combine(to, "calvaVex.exe"));

        // Clearing first means files that were dropped from the program folder don't linger in the
        // copy.
        if (sameProgram)
            foreach (string entry in Directory.EnumerateFileSystemEntries(to))
                if (!Keep.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase))
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                    else File.Delete(entry);
                }

        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(from, file);
            // The first segment decides, so everything under Data or My files, such as
            // Data\settings.json, is skipped.
            string first = rel.Split('\\')[0];

            // Data, My files and the marker aren't the program's; nor are debug symbols or the uninstaller.
            if (Keep.Contains(first, StringComparer.OrdinalIgnoreCase) || Skip(rel)) continue;

            string dest = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, true);
        }

        string marker = Path.Combine(to, "portable.txt");
        // An existing marker is left as it is.
        if (portable && !File.Exists(marker))
            File.WriteAllText(marker,
                "This file makes calvaVex keep its settings (Data) and files (My files) in this folder. Delete it to use the normal Windows folders.\r\n");
        if (!portable && File.Exists(marker)) File.Delete(marker);
    }
}
