/*
 * The small enums the main window and its tools share: how panels are laid out, what the edit
 * timeline shows, which tab of the video editor is open and what a tool needs to work on.
 */
namespace CalvaVex;

/// <summary>How the panels are arranged on the canvas (stored by name, listed in this order).</summary>
public enum LayoutKind { AutoTile, Columns2, Columns3, Columns4, Feature, FilmstripBottom, FilmstripRight, Cascade }

/// <summary>What the edit timeline marks: nothing, the cut parts, or one range.</summary>
public enum TimelineMode { Plain, Cuts, Range }

/// <summary>The tabs of the video editor, in their order.</summary>
public enum EditTab { Trim, Split, Picture, Text, Transcript, Sound, Save, Gif }

/// <summary>What a tool needs before it can run on the current panel.</summary>
public enum Needs { Nothing, Video, VideoOrNone, Picture, Printable }
