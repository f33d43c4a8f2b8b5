/*
 * Nested helper classes of the timeline control hold the state that menu, click and trim-glide
 * handlers need, and route each action back into the owning control. Track-header menu items add,
 * lock or remove tracks. Context-action and filmstrip items raise ContextActionRequested with an
 * action string. Transition items run commands on the session and notify the control only after a
 * success. A trim glide moves a simulated pointer between two X positions over a set time, driven
 * by a background spin loop or a dispatcher timer, and feeds each position to QueueTrimTarget as a
 * pointer move would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Controls.Shared;
using Dalrenor.Core;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{

    // --- Track-header context menu ------------------------------------
    // Built on a per-track basis so the user can right-click the header
    // of any track and get edits scoped to that lane.
    private sealed class TrackMenuContext
    {
        public MenuFlyout flyout;
        public string trackId;
        public TimelineControl owner;
        /// <summary>
        /// The index of the right-clicked track. The "At" helpers pass it unchanged, the "After"
        /// helpers pass it plus one, and the Append and Add helpers pass no index.
        /// </summary>
        public int trackIndex;
        /// <summary>
        /// Each item runs its action on Click. A disabled item is still added, so the menu shows it
        /// greyed out.
        /// </summary>
        internal void AddItem(string text, Action action, bool enabled = true)
        {
            var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
            item.Click += (_, _) => action();
            flyout.Items.Add(item);
        }
        internal bool MatchesTrack(Track t) => t.Id == trackId;
        internal void InsertVideoTrackAt() => this.owner.TryAddTrack(ClipType.video, trackIndex);
        internal void InsertVideoTrackAfter() => this.owner.TryAddTrack(ClipType.video, trackIndex + 1);
        internal void AppendAudioTrack() => this.owner.TryAddTrack(ClipType.audio);
        internal void InsertAudioTrackAt() => this.owner.TryAddTrack(ClipType.audio, trackIndex);
        internal void InsertAudioTrackAfter() => this.owner.TryAddTrack(ClipType.audio, trackIndex + 1);
        internal void AppendVideoTrack() => this.owner.TryAddTrack(ClipType.video);
        internal void AddAudioTrack() => this.owner.TryAddTrack(ClipType.audio);
        internal void AddVideoTrack() => this.owner.TryAddTrack(ClipType.video);
    }
    private sealed class TrackMenuTrackContext
    {
        public Track track;
        public TrackMenuContext menu;
        internal void ToggleLocked() => this.menu.owner.TryToggleTrackLocked(track.Id);
        internal void Remove() => this.menu.owner.TryRemoveTrack(track.Id);
    }

    // --- Generic context-action flyout ---------------------------------
    // Every item raises ContextActionRequested with its action string,
    // which a host maps through ExecuteAction like a menu-bar item.
    private sealed class ContextFlyoutContext
    {
        public TimelineControl owner;
        public MenuFlyout flyout;
        /// <summary>
        /// The accelerator only overrides the shortcut text shown in the menu. A click raises
        /// ContextActionRequested, and with no handler attached the click does nothing.
        /// </summary>
        internal void AddItem(string text, string action, string accelerator = null, bool enabled = true)
        {
            var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
            if (accelerator != null) item.KeyboardAcceleratorTextOverride = accelerator;
            item.Click += (_, _) => owner.ContextActionRequested?.Invoke(owner, action);
            flyout.Items.Add(item);
        }
    }

    private sealed class TransitionClickContext
    {
        public TimelineControl owner;
        public TransitionBlock block;
        /// <summary>
        /// Selection is ignored when transitions are not interactive or when the block's track is
        /// locked.
        /// </summary>
        internal void Select()
        {
            if (!TransitionsInteractive || owner.IsTrackLocked(block.TrackIndex)) return;
            owner.SelectTransition(block.Ref, false);
        }
    }
    private sealed class TransitionMenuContext
    {
        public TimelineControl owner;
        public TransitionBlock block;
        public ProjectSession session;
        /// <summary>
        /// Link expansion applies only when this is set and AltIgnoresLinks returns false at the
        /// moment of the click.
        /// </summary>
        public bool expand;
        public Func<TransitionType, bool> supportsTypeFilter;
        /// <summary>
        /// NotifyEdited runs only for a successful result, so a failed command leaves the timeline
        /// untouched.
        /// </summary>
        internal void Run(Func<EditResult> command)
        {
            if (command().Ok)
                owner.NotifyEdited();
        }
        internal bool SupportsType(TransitionType type)
            => TransitionBlocks.SupportsType(block.Clip.MediaType, type);
        /// <summary>
        /// After a successful removal, the selection is cleared, link expansion is reset to true,
        /// and listeners get SelectionChanged with null.
        /// </summary>
        internal void OnRemoveClick(object a, RoutedEventArgs b)
        {
            var result = TransitionCommands.Remove(session, block.Ref, expand && !AltIgnoresLinks());
            if (!result.Ok) return;
            owner._selectedTransition = null;
            owner._selectedTransitionExpandLinks = true;
            owner.NotifyEdited();
            owner.SelectionChanged?.Invoke(owner, null);
        }
    }
    private sealed class TransitionTypeItemContext
    {
        public TransitionType type;
        public TransitionMenuContext menu;
        public Func<EditResult> command;
        /// <summary>
        /// The delegate is created on the first click and cached in command for later clicks.
        /// </summary>
        internal void OnClick(object a, RoutedEventArgs b)
            => menu.Run(command ?? (command = Apply));
        internal EditResult Apply()
            => TransitionCommands.SetType(menu.session, menu.block.Ref, type);
    }
    private sealed class TransitionCurveItemContext
    {
        public Interpolation curve;
        public TransitionMenuContext menu;
        public Func<EditResult> command;
        internal void OnClick(object a, RoutedEventArgs b)
            => menu.Run(command ?? (command = Apply));
        internal EditResult Apply()
            => TransitionCommands.SetCurve(menu.session, menu.block.Ref, curve, menu.expand && !AltIgnoresLinks());
    }
    private sealed class TrimGlide
    {
        public double startX;
        public double endX;
        public TimelineControl owner;
        public TrimProbeSpec spec;
        public Stopwatch sw;
        public TaskCompletionSource done;
        /// <summary>
        /// Linear interpolation with t in 0..1. With startX 0, endX 200, t 0.5 and 4 pixels per
        /// frame, x is 100 and frame is 25. A drag start frame of 10 then gives a cursor delta of
        /// 15.
        /// </summary>
        internal void Step(double t)
        {
            double x = startX + (endX - startX) * t;
            // Floor maps a fractional position to the frame it lies in, and Max keeps it at frame
            // 0 or later.
            int frame = Math.Max(0, (int)Math.Floor(x / owner._pixelsPerFrame));
            int cursor = frame - owner._dragPointerStartFrame;
            TimelineTrace.Mark("pm", frame, cursor);
            // Only trim drags consume the position. For other drag kinds the step just traces.
            if (owner._dragKind is DragKind.TrimLeft or DragKind.TrimRight)
                owner.QueueTrimTarget(cursor);
            TimelineTrace.Mark("pm1", owner._dragFrameDelta, 0);
        }
    }
    private sealed class TrimGlideSpinLoop
    {
        /// <summary>
        /// Set to 1 while a Drain is queued and not yet started. Updated with Interlocked across
        /// the spin thread and the UI thread.
        /// </summary>
        public int pending;
        public TimelineControl.TrimGlide glide;
        public DispatcherQueueHandler drainHandler;
        internal void Run()
        {
            // Post interval in milliseconds. At 60 Hz this is about 16.7 ms, and nextMove advances
            // by that amount on each pass.
            double move = 1000.0 / glide.spec.Hz;
            double nextMove = move;
            while (true)
            {
                while (glide.sw.Elapsed.TotalMilliseconds < nextMove)
                    Thread.SpinWait(TimelineControl.MaxStillTiles);
                // Progress comes from the stopwatch rather than a step count, so late wake-ups do
                // not slow the glide.
                double t = Math.Min(1.0, glide.sw.Elapsed.TotalMilliseconds / glide.spec.GlideMs);
                // Coalesce like PointerMoved: ~Hz posts while the UI
                // drains, one dispatch carrying the newest position.
                if (Interlocked.CompareExchange(ref pending, 1, 0) == 0)
                    glide.owner.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.High,
                        drainHandler ?? (drainHandler = Drain));
                // The loop can stop without posting at t = 1 if a Drain is still pending. That
                // Drain clears pending before it reads the stopwatch, so it still sees t = 1 and
                // completes the glide.
                if (t >= 1.0)
                    break;
                nextMove += move;
            }
        }
        /// <summary>
        /// Runs on the UI thread and reads the newest elapsed time itself, so one dispatch covers
        /// every tick it coalesced.
        /// </summary>
        internal void Drain()
        {
            // Cleared before the step runs, so the spin loop can queue the next update while this
            // one is being applied.
            Volatile.Write(ref pending, 0);
            double t = Math.Min(1.0, glide.sw.Elapsed.TotalMilliseconds / glide.spec.GlideMs);
            glide.Step(t);
            if (t >= 1.0)
                glide.done.TrySetResult();
        }
    }
    private sealed class TrimGlideTimerLoop
    {
        public DispatcherQueueTimer timer;
        public TimelineControl.TrimGlide glide;
        /// <summary>
        /// Same progress rule as the spin loop, but ticks run on the dispatcher, so no coalescing
        /// is needed. The timer stops itself and completes the task at t = 1.
        /// </summary>
        internal void OnTick(DispatcherQueueTimer a, object b)
        {
            double t = Math.Min(1.0, glide.sw.Elapsed.TotalMilliseconds / glide.spec.GlideMs);
            glide.Step(t);
            if (t >= 1.0)
            {
                timer.Stop();
                glide.done.TrySetResult();
            }
        }
    }
    /// <summary>
    /// Matches a manifest entry by exact, case-sensitive string equality of its Id.
    /// </summary>
    private sealed class MediaEntryById
    {
        public string mediaRef;
        internal bool Matches(MediaManifestEntry e) => e.Id == mediaRef;
    }
    private sealed class MediaEntryById2
    {
        public string mediaRef;
        internal bool Matches(MediaManifestEntry e) => e.Id == mediaRef;
    }
    private sealed class MediaEntryById3
    {
        public string mediaRef;
        internal bool Matches(MediaManifestEntry e) => e.Id == mediaRef;
    }
    /// <summary>
    /// Matches a marker by exact, case-sensitive string equality of its Id.
    /// </summary>
    private sealed class MarkerById
    {
        public string id;
        internal bool Matches(Marker m) => m.Id == id;
    }
    private sealed class MarkerById2
    {
        public string id;
        internal bool Matches(Marker m) => m.Id == id;
    }

    // Context menu items fire ContextActionRequested on the owning control.
    private sealed class FilmstripMenuContext
    {
        public TimelineControl owner;
        public MenuFlyout flyout;
        /// <summary>
        /// Same behaviour as ContextFlyoutContext.AddItem: the item only reports its action string
        /// to the host through ContextActionRequested.
        /// </summary>
        internal void AddItem(string text, string action, string accelerator = null, bool enabled = true)
        {
            var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
            if (accelerator != null) item.KeyboardAcceleratorTextOverride = accelerator;
            item.Click += (_, _) => owner.ContextActionRequested?.Invoke(owner, action);
            flyout.Items.Add(item);
        }
    }
}
