/*
 * Bundles the callbacks that region bar buttons invoke. Each one defaults to an empty lambda, so
 * any action left unassigned can be called without a null check. Moved and MoveEnded receive the
 * area rectangle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace CalvaVex.Recording;

/// <summary>Button callbacks of the region bar.</summary>
internal sealed class RegionBarActions
{
    public Action TogglePause = () => { };
    public Action Stop = () => { };
    public Action StopKeepArea = () => { };
    public Action Cancel = () => { };
    public Action Snapshot = () => { };
    public Action ToggleSound = () => { };
    public Action ToggleMicrophone = () => { };
    public Action RecordAgain = () => { };
    public Action CloseArea = () => { };
    public Action<CaptureInterop.RECT> Moved = _ => { };
    public Action<CaptureInterop.RECT> MoveEnded = _ => { };
}
