/*
 * Base for the steps of the edit window. Each page reads the shared timeline and file path from
 * its host and exposes virtual hooks that the window queries. The defaults describe an idle page:
 * the primary button saves the video, no cropping or placing, a plain timeline strip, and keys
 * left to the window. Subclasses override only what they change.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalvaVex;

/// <summary>One step of the video edit flow. The window middle is one
/// persistent timeline plus the current page's controls underneath; every
/// editing operation is page state so it survives switching pages, and
/// every non-edit operation (zoom / undo / jumps) keeps doing the same on
/// every page.</summary>
abstract class EditPage : ContentControl
{
    /// <summary>
    /// Set once at construction; the timeline and path properties read through it on every access.
    /// </summary>
    public EditVideoWindow Host { get; }

    /// <summary>The one timeline the middle shows; never rebuilt.</summary>
    protected EditTimeline _player => Host.Timeline;

    /// <summary>The video being edited, for pages that run their own jobs.</summary>
    protected string _path => Host.FilePath;

    protected EditPage(EditVideoWindow host)
    {
        Host = host;
        // The page container itself never takes keyboard focus.
        Focusable = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>The page's tool buttons; the window puts them straight in
    /// the header panel, so a page that switches mode puts them back too.</summary>
    public WrapPanel Tools { get; } = new();

    /// <summary>The primary (bottom-right) button's label and what it does.
    /// Save video by default.</summary>
    public virtual string PrimaryText => "Save video";
    /// <summary>
    /// By default follows the host's HasEdits, so saving stays off until there is something to
    /// save.
    /// </summary>
    public virtual bool PrimaryOn => Host.HasEdits;
    public virtual Task Primary() => Host.SaveVideoAsync();
    public virtual bool Cropping => false;
    /// <summary>Whether the page is waiting for a click in the video, which
    /// the timeline then passes to <see cref="Placed"/>.</summary>
    public virtual bool Placing => false;
    public virtual void Placed(Point at) { }
    /// <summary>Fires after edit state changes, so a page can rebuild itself.</summary>
    public virtual void EditChanged() { }

    public virtual void Shown() { }
    public virtual void Hidden() { }

    /// <summary>Whether esc should cancel this page's own work. False by
    /// default; a busy page overrides it.</summary>
    public virtual bool Busy => false;

    /// <summary>
    /// Does nothing by default, which matches Busy being false; a page that reports Busy overrides
    /// this to stop its work on esc.
    /// </summary>
    public virtual void CancelWork() { }

    /// <summary>The timeline strip this page shows.</summary>
    public virtual TimelineMode Mode => TimelineMode.Plain;

    /// <summary>Whether the timeline is the whole video area rather than a
    /// strip under it.</summary>
    public virtual bool Fills => false;

    /// <summary>Lets the page handle a key first; false leaves it for the
    /// window.</summary>
    public virtual bool OnKey(KeyEventArgs e) => false;
}
