/*
 * Declares the small nested data types the main window works with: entries for on-screen panels,
 * library tree nodes for files, saved lists and folders, scheduled timers, edit targets and edit
 * tools, and a key-press result. Most are immutable records; only a folder's Loaded flag and a key
 * result's Handled flag can change after creation.
 */
namespace CalvaVex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

/// <summary>The main window of the player.</summary>
public partial class MainWindow : Window, IComponentConnector
{
    /// <summary>One of the pictures or videos on screen.</summary>
    private sealed record PanelNode(VideoPanel Panel, TextBlock Icon, TextBlock Text);

    /// <summary>One file in the library tree — the picture or video itself.</summary>
    private sealed record FileNode(string Path);

    /// <summary>A heading in the library tree: Folders, Recent, Tags, Rated and the like.</summary>
    private sealed record SectionNode(string Name);

    /// <summary>One picture in the library tree, such as a snapshot.</summary>
    private sealed record ImageNode(string Path);

    /// <summary>The edit tools whose copies can go to a folder of their own.</summary>
    internal enum EditKind { Split, Join, Sound, Transcript }

    /// <summary>One saved list in the library tree.</summary>
    private sealed record ListNode(SavedList List);

    /// <summary>One folder in the library tree — subfolders and files — filled in
    /// only when opened.</summary>
    private sealed class FolderNode(string path, bool setting = false)
    {
        /// <summary>
        /// Starts false and, unlike Path and Setting, stays writable after construction.
        /// </summary>
        public bool Loaded;

        public string Path { get; } = path;

        /// <summary>
        /// False when the constructor is given only a path.
        /// </summary>
        public bool Setting { get; } = setting;
    }

    /// <summary>A timer waiting for its set time.</summary>
    private sealed record Scheduled(DateTime At, bool Region, DispatcherTimer Timer);

    /// <summary>What the edit tools work on: a file or address, and the panel that
    /// shows it, if any.</summary>
    private sealed partial record EditTarget(
        string Path, bool IsImage, bool IsUrl, VideoPanel? Panel, bool Alone)
    {
        /// <summary>
        /// True only when the target is neither image nor address; with IsImage false and IsUrl
        /// true, both Video and Picture are false.
        /// </summary>
        public bool Video => !IsImage && !IsUrl;

        /// <summary>
        /// An address never counts as a picture, even with IsImage set.
        /// </summary>
        public bool Picture => IsImage && !IsUrl;

        /// <summary>
        /// Zero when no panel shows the target.
        /// </summary>
        public TimeSpan At => Panel?.Position ?? TimeSpan.Zero;
    }

    /// <summary>One edit tool, offered for the targets it needs.</summary>
    private sealed record EditTool(
        string Group, string Icon, string Text, string Tip, Needs Needs,
        Action<EditTarget> Open, string Key = "")
    {
        /// <summary>
        /// True only for tools in the FromVideo or FromPictures group; a tool built without a Key
        /// gets an empty one.
        /// </summary>
        public bool Create => Group == FromVideo || Group == FromPictures;
    }

    /// <summary>A key press, and whether it has been handled.</summary>
    private sealed class KeyResult(Key key)
    {
        public Key Key { get; } = key;

        /// <summary>
        /// Starts false until set.
        /// </summary>
        public bool Handled { get; set; }
    }
}
