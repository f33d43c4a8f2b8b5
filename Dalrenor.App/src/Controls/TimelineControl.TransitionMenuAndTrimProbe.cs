using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Dalrenor.App.Theme;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Media.Audio;
using Dalrenor.App.Controls.Shared;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    private void HookTransitionKeys(bool on)
    {
        // With no XamlRoot content yet, neither hook nor unhook happens, so an add skipped here
        // has no matching remove.
        UIElement? root = XamlRoot?.Content;
        if (root == null) return;
        // The delegate is cached once so RemoveHandler gets the same instance AddHandler
        // registered; a fresh method-group delegate would not unhook.
        _transitionKeyHandler ??= OnTransitionDragKeyDown;
        // handledEventsToo lets Escape reach this handler even after a focused child marked the
        // key handled.
        if (on) root.AddHandler(UIElement.PreviewKeyDownEvent, _transitionKeyHandler, handledEventsToo: true);
        else root.RemoveHandler(UIElement.PreviewKeyDownEvent, _transitionKeyHandler);
    }

    private void OnTransitionDragKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Escape during a live transition drag is consumed; every other key passes through
        // untouched.
        if (e.Key != VirtualKey.Escape || _transitionDrag == null) return;
        CancelTransitionDrag();
        e.Handled = true;
    }

    /// <summary>Link Expansion default for a transition selection: Alt
    /// ignores links, the live selection keeps its answer, cuts expand, and
    /// a clip's fade follows that clip's link setting.</summary>
    private bool ResolveTransitionExpandLinks(TransitionBlockRef? blockRef)
    {
        // No block means nothing to scope, so the neutral answer is to expand.
        if (blockRef is not { } b) return true;
        if (AltIgnoresLinks()) return false;
        // Reselecting the live block keeps the answer chosen at select time instead of recomputing
        // it from the current modifiers.
        if (_selectedTransition == b) return _selectedTransitionExpandLinks;
        // Cuts, and fades without a clip id, always expand; only a clip's fade consults that
        // clip's link setting.
        return !b.IsFade || string.IsNullOrEmpty(b.Id) || ShouldExpandLinksForClip(b.Id);
    }

    // ---------- transitions ----------

    /// <summary>Select one transition block (or clear). Clears a clip
    /// selection; the handler reports the change as a selection change.
    /// `deferNotify`: the restyle is instant but the announce waits.</summary>
    private void SelectTransition(TransitionBlockRef? blockRef, bool deferNotify = false,
        bool? expandLinks = null)
    {
        // Clearing the selection resets the link answer to its default of true.
        bool nextExpandLinks = blockRef is { } b
            ? expandLinks ?? ResolveTransitionExpandLinks(b)
            : true;

        // A transition selection replaces a clip selection
        bool clearClips = blockRef != null && _selectedClipIds.Count > 0;
        // A same-block reselect still proceeds when only the link answer changed, so the scope
        // used by a later remove stays current.
        bool outcomeNoop = _selectedTransitionExpandLinks == nextExpandLinks;
        if (_selectedTransition == blockRef && !clearClips && outcomeNoop) return;
        // restyle is false because the Rebuild or restyle below covers the visuals; styling twice
        // would be wasted work.
        if (clearClips) ApplySelection([], null, false, rebuild: false);
        _selectedTransition = blockRef;
        _selectedTransitionExpandLinks = nextExpandLinks;
        if (deferNotify)
        {
            // The flag marks the announce as owed; whoever later sees it must still raise
            // SelectionChanged.
            _transitionSelectionPending = true;
            RestyleTransitionBlocks(); // visual lands now; announce waits
            return;
        }
        // Clearing a clip selection rebuilds the runs; restyle blocks only
        // when no rebuild ran
        if (clearClips) Rebuild(); else RestyleTransitionBlocks();
        RedrawTransitionTabs(); // the selected tab follows the block
        SelectionChanged?.Invoke(this, null);
    }

    /// <summary>A gesture committed or trimmed the selected transition away,
    /// or its track is locked: follow the selection to nothing. The announce
    /// is deferred past the edit.</summary>
    private void DropStaleTransitionSelection(Timeline timeline)
    {
        // A block being dragged is left alone, because mid-drag it may briefly fail to resolve
        // against the timeline.
        if (_selectedTransition is not { } b || _dragKind == DragKind.Transition) return;
        // The selection survives only when the block still resolves and its track is unlocked.
        if ((TransitionBlocks.Find(timeline, b) is { } block
            && !timeline.Tracks[block.TrackIndex].Locked)) return;
        _selectedTransition = null;
        _selectedTransitionExpandLinks = true;
        // Posted to the dispatcher so listeners hear the change after the current edit has
        // finished, not in the middle of it.
        DispatcherQueue.TryEnqueue(() => SelectionChanged?.Invoke(this, null));
    }

    /// <summary>Escape's chain level: drop the live transition selection.
    /// Returns false when there is none.</summary>
    public bool TryClearTransitionSelection()
    {
        // Returning false lets Escape fall through to the next level of its chain.
        if (_selectedTransition is not { } b) return false;
        SelectTransition(null);
        return true;
    }

    /// <summary>Toolbar "Remove transition": removes the live transition
    /// selection.</summary>
    public bool TryRemoveSelectedTransition()
    {
        if (_session is not { } s || _selectedTransition is not { } b) return false;
        // Scope the remove like the select was scoped
        EditResult r = TransitionCommands.Remove(s, b, _selectedTransitionExpandLinks && !AltIgnoresLinks());
        // The selection is dropped before the result is checked, so even a failed remove leaves
        // nothing selected.
        _selectedTransition = null;
        _selectedTransitionExpandLinks = true;
        if (!r.Ok)
        {
            RestyleTransitionBlocks();
            RedrawTransitionTabs();
            SelectionChanged?.Invoke(this, null);
            return false;
        }
        NotifyEdited();
        SelectionChanged?.Invoke(this, null);
        return true;
    }

    /// <summary>Toolbar Transition button: adds the default transition at the
    /// playhead for the selected clip (or the current selection) and selects
    /// it. False with a message when there is no free clip edge.</summary>
    public bool TryAddDefaultTransition(out string message)
    {
        message = "";
        if (_session is not { } s) return false;
        // A single focused clip decides the link scope by itself; otherwise the whole current
        // selection decides it.
        bool expand = _selectedClipId != null ? ShouldExpandLinksForClip(_selectedClipId) : ShouldExpandCurrentSelection();
        EditResult r = TransitionCommands.AddDefault(
            s, _selectedClipId, _playheadFrame, expand, out TransitionBlockRef? created);
        if (!r.Ok || created == null)
        {
            // The fallback message covers a failure that carries no error, and a success that
            // still produced no block.
            message = r.Error ?? "No free clip edge for a transition.";
            return false;
        }
        // The created ref is selected before it is described, so the selection holds even when the
        // lookup below finds nothing.
        SelectNewBlock(created.Value, expand);
        // The status text is only filled in when the new block resolves on the active timeline;
        // otherwise it stays empty while the call still succeeds.
        if (TransitionBlocks.Find(s.ActiveTimeline, created.Value) is { } b)
            message = $"Added {TransitionBlocks.Describe(b, s.ActiveTimeline.Rate.FramesPerSecond)} " +
                $"{BlockPlace(b)}";
        return true;
    }

    /// <summary>"Add Transition" items for the clip context menu: one per
    /// edge of THIS clip that has a corner (disabled when the edge is not
    /// free), then the playhead default.</summary>
    private void AddTransitionItems(MenuFlyout flyout, string clipId)
    {
        if (_session is not { } s) return;
        Timeline t = s.ActiveTimeline;
        // One index built per menu serves the free check for both edges.
        var index = new TransitionIndex(t);
        foreach (FadeEdge edge in new[] { FadeEdge.In, FadeEdge.Out })
        {
            // An edge without a corner gets no item at all, not a disabled one.
            if (TransitionBlocks.Corner(t, clipId, edge, s) is not { } corner) continue;
            // A corner that creates a cut is named after the default type for the clip's media;
            // other corners are plain fades.
            string what = corner.CreatesCut
                ? $"Add {TransitionBlocks.DisplayName(TransitionBlocks.DefaultTypeFor(corner.Clip.MediaType))} at {(edge == FadeEdge.In ? "Start" : "End")}"
                : edge == FadeEdge.In ? "Add Fade In" : "Add Fade Out";
            var item = new MenuFlyoutItem
            {
                Text = what,
                IsEnabled = TransitionBlocks.IsFree(index, corner),
            };
            item.Click += (_, _) => AddTransitionAt(clipId, edge);
            flyout.Items.Add(item);
        }
        var add = new MenuFlyoutItem { Text = "Add Transition at Playhead", KeyboardAcceleratorTextOverride = "Ctrl+D" };
        // The playhead item goes through ContextActionRequested so it runs the same path as the
        // Ctrl+D action.
        add.Click += (_, _) => ContextActionRequested?.Invoke(this, "add-transition");
        flyout.Items.Add(add);
    }

    /// <summary>Per-edge item action: add a one-second transition straight
    /// onto the edge the user named — no playhead required.</summary>
    private void AddTransitionAt(string clipId, FadeEdge edge)
    {
        if (_session is not { } s) return;
        if (TransitionBlocks.Corner(s.ActiveTimeline, clipId, edge, s) is not { } corner) return;
        // One second is Fps frames, clamped to at least 1 so a zero rate still adds a one-frame
        // transition.
        int fr = Math.Max(1, s.ActiveTimeline.Fps);
        bool expand = ShouldExpandLinksForClip(clipId);
        if (TransitionCommands.Add(s, corner, fr, expand, out TransitionBlockRef? created).Ok && created is { } ent)
            SelectNewBlock(ent, expand);
    }

    /// <summary>Select + notify for a freshly applied transition: the
    /// clip selection clears (exactly one editing target), the block
    /// takes the targeting slot.</summary>
    private void SelectNewBlock(TransitionBlockRef created, bool expandLinks = true)
    {
        // Clip selection is cleared without a restyle; NotifyEdited follows and covers the redraw.
        ApplySelection([], null, false, rebuild: false);
        _selectedTransition = created;
        _selectedTransitionExpandLinks = expandLinks;
        NotifyEdited();
        SelectionChanged?.Invoke(this, null);
    }

    /// <summary>Toolbar context-menu trigger: open the attribute flyout of
    /// the SELECTED transition. Clip selections never reroute here.</summary>
    public bool TryShowSelectedTransitionMenu()
    {
        if (_session is not { } s || _selectedTransition is not { } b) return false;
        if (TransitionBlocks.Find(s.ActiveTimeline, b) is not { } block) return false;
        FrameworkElement at = this;
        Point pos = default;
        // When the block has a live element, the menu opens 6 px in from its left at its bottom
        // edge; otherwise it anchors at the control's origin.
        if (BlockElement(b, block.TrackIndex) is { } block0) { at = block0; pos = new(6, block0.Height); }
        ShowTransitionMenu(at, pos, block);
        return true;
    }

    /// <summary>The live block element for a selection, for menu anchoring.</summary>
    private FrameworkElement? BlockElement(TransitionBlockRef blockRef, int trackIndex) =>
        _blockElements.TryGetValue(trackIndex, out var list)
        ? list.OfType<FrameworkElement>()
            .FirstOrDefault(element => element.Tag is BlockTag block && block.Ref == blockRef)
        : null;

    /// <summary>Attribute flyout for one transition block: cut types, fade
    /// curves, and removal, anchored at the passed point.</summary>
    private void ShowTransitionMenu(FrameworkElement anchor, Point at, TransitionBlock block)
    {
        if (_session is not { } s) return;
        // The link scope is fixed when the menu opens, so every item in it edits the same set of
        // blocks.
        bool expand = ResolveTransitionExpandLinks(block.Ref);
        var menu = new MenuFlyout();
        if (block.IsCut && block.Transition is { } tr)
        {
            foreach (TransitionType type in Enum.GetValues<TransitionType>()
                         .Where(t => !TransitionBlocks.IsAudio(t)))
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = TransitionBlocks.DisplayName(type),
                    IsChecked = tr.Type == type,
                };
                item.Click += (_, _) => RetypeTransition(block, expand, type);
                menu.Items.Add(item);
            }
        }
        else
        {
            foreach ((string curveLabel, Interpolation curve) in new[]
                     { ("Linear", Interpolation.linear), ("Smooth", Interpolation.smooth) })
            {
                var item = new ToggleMenuFlyoutItem { Text = curveLabel, IsChecked = block.Curve == curve };
                item.Click += (_, _) => RetuneFade(block, expand, curve);
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var remove = new MenuFlyoutItem { Text = block.IsCut ? "Remove transition" : "Remove fade", KeyboardAcceleratorTextOverride = "Delete" };
        remove.Click += (_, _) =>
        {
            // A failed remove raises no edit notification.
            if (TransitionCommands.Remove(s, block.Ref, expand).Ok) NotifyEdited();
        };
        menu.Items.Add(remove);
        // Same chrome as the clip menu, anchored to the block
        WindowPopout.ShowContextMenuAt(menu, anchor, at);
    }

    // ---------- Trim repro probe (dev aid) ----------

    private void StartTrimProbePoll()
    {
        // The probe only exists while tracing is on; otherwise no timer or layout hook is created.
        if (!TimelineTrace.On) return;
        LayoutUpdated += (_, _) => TimelineTrace.Mark("lu");
        _probePoll = DispatcherQueue.CreateTimer();
        _probePoll.Interval = TimeSpan.FromMilliseconds(250);
        _probePoll.IsRepeating = true;
        _probePoll.Tick += (_, _) =>
        {
            // One probe at a time
            if (_probeRunning) return;
            // `<trace>.go` carries the spec the test wants run
            string mark = TimelineTrace.TracePath + ".go";
            if (!File.Exists(mark)) return;
            string text;
            try
            {
                // The spec is parsed here only to decide whether this instance can run it; the run
                // parses it again.
                text = File.ReadAllText(mark);
                // A mark this instance cannot drive still says WHY in
                // `.decline-<instance>`, and the `.go` spec stays
                string? reason = _session == null ? "no session"
                    : XamlRoot == null ? "no xamlroot"
                    : ResolveProbeClip(ParseProbe(text).ClipId) is null ? "clip missing" : null;
                if (reason != null)
                {
                    // The instance hash in the file name keeps declines from several controls
                    // apart, and the spec is left for another instance to take.
                    File.WriteAllText($"{TimelineTrace.TracePath}.decline-{GetHashCode():x8}", reason);
                    return;
                }
                // Deleting the mark claims the spec, so exactly one instance runs it.
                File.Delete(mark);
            }
            catch (Exception ex)
            {
                // An IOException while writing the decline is swallowed so a failing poll never
                // throws on the dispatcher.
                try { File.WriteAllText($"{TimelineTrace.TracePath}.decline-{GetHashCode():x8}", ex.ToString()); } catch (IOException) { }
                return;
            }
            TimelineTrace.Mark("probe-owner", GetHashCode());
            // Fire and forget: the run catches its own errors and clears _probeRunning in finally.
            _ = RunTrimProbeAsync(text);
        };
        _probePoll.Start();
    }

    /// <summary>Resolve a spec's clip selector against the ACTIVE timeline:
    /// the first clip id that starts with it (an exact id included). Null =
    /// none — the caller declines.</summary>
    private string? ResolveProbeClip(string idOrPrefix) =>
        _session == null ? null
        : _session.ActiveTimeline.Tracks.SelectMany(track => track.Clips).Select(clip => clip.Id)
            .FirstOrDefault(id => id.StartsWith(idOrPrefix, StringComparison.OrdinalIgnoreCase));

    private static TrimProbeSpec ParseProbe(string text)
    {
        // Only key=value lines count; split at the first '=', so values may contain '='. A
        // duplicate key throws from ToDictionary.
        var kv = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('=', 2))
            .Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim(), StringComparer.Ordinal);
        // Numbers parse with the invariant culture; a malformed value throws out of ParseProbe.
        double D(string k, double def) => kv.TryGetValue(k, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : def;
        return new TrimProbeSpec(
            ClipId: kv["clip"],
            FromEdge: (int)D("from", 84), ToEdge: (int)D("to", 96), Cycles: (int)D("cycles", 2),
            GlideMs: D("glide", 950), PressMs: (int)D("press", 160), HoldMs: (int)D("hold", 220),
            RestMs: (int)D("rest", 1400), GrabPx: D("grab", 2.5), Hz: D("hz", 60),
            Frames: D("frames", 0) != 0, High: D("high", 0) != 0, Out: kv["out"],
            // `edge=left` drives the clip's left edge
            LeftEdge: kv.TryGetValue("edge", out var e) && e.Equals("left", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Drive a clip's edge back and forth like a human dragging the
    /// boundary: a grab, a paced glide, a dwell, then back, through the SAME
    /// grab/release machinery a real drag uses, with only the mouse motion
    /// synthesized. The trace is flushed to the spec's output file.</summary>
    private async Task RunTrimProbeAsync(string text)
    {
        // The flag is set before anything can throw, and finally always clears it.
        _probeRunning = true;
        string? outPath = null;
        EventHandler<object>? onFrame = null;
        Microsoft.UI.Dispatching.DispatcherQueueTimer? heartbeat = null;
        try
        {
            TrimProbeSpec spec = ParseProbe(text);
            outPath = spec.Out;
            // The selector may have been a prefix; it is replaced by the full id when one
            // resolves.
            spec = spec with { ClipId = ResolveProbeClip(spec.ClipId) ?? spec.ClipId };
            int trackIndex = TrackIndexOf(spec.ClipId);
            if (trackIndex < 0) throw new InvalidOperationException($"clip {spec.ClipId} not on the active timeline");
            // DispatcherQueue heartbeat
            heartbeat = DispatcherQueue.CreateTimer();
            // A 4 ms heartbeat records in the trace when the dispatcher stalls.
            heartbeat.Interval = TimeSpan.FromMilliseconds(4);
            heartbeat.IsRepeating = true;
            heartbeat.Tick += (_, _) => TimelineTrace.Mark("hb");
            if (spec.Frames)
            {
                onFrame = (_, _) => TimelineTrace.Mark("fr");
                CompositionTarget.Rendering += onFrame;
            }
            // Records the zoom as pixels-per-frame times 1000 and the raster scale times 100, e.g.
            // 1.25 becomes 125; a missing root records 0.
            TimelineTrace.Mark("probe", (long)Math.Round(_pixelsPerFrame * 1000), (long)Math.Round((XamlRoot?.RasterizationScale ?? 0) * 100));
            heartbeat.Start();
            // A half-second settle before the first grab.
            await Task.Delay(500);
            for (int i = 0; i < spec.Cycles; i++)
            {
                await GlideTrimAsync(spec, trackIndex, spec.FromEdge, spec.ToEdge);
                await GlideTrimAsync(spec, trackIndex, spec.ToEdge, spec.FromEdge);
            }
            TimelineTrace.Mark("probe-end");
            // Keep the trace running past the last edit
            await Task.Delay(3000);
            TimelineTrace.Mark("tail-end");
        }
        catch (Exception ex)
        {
            TimelineTrace.Mark("probe-error");
            // Without an out path there is nowhere to write the error file; the trace mark is
            // still recorded.
            if (outPath != null) File.WriteAllText(outPath + ".err", ex.ToString());
        }
        finally
        {
            heartbeat?.Stop();
            if (onFrame != null) CompositionTarget.Rendering -= onFrame;
            // The trace is flushed even after an error, so a failed run still leaves its partial
            // trace.
            if (outPath != null) TimelineTrace.Flush(outPath);
            _probeRunning = false;
        }
    }

    /// <summary>A clip's edge, dragged sideways the way a human does — the
    /// SAME grab, drag session, and release a real drag produces, with only
    /// the mouse motion synthesized — then a rest.</summary>
    private async Task GlideTrimAsync(TrimProbeSpec spec, int trackIndex, int fromEdge, int toEdge)
    {
        // The grab sits GrabPx inside the clip: to the right of a left edge, to the left of a
        // right edge.
        double grip = spec.LeftEdge ? spec.GrabPx : -spec.GrabPx;
        double startX = fromEdge * _pixelsPerFrame + grip;
        double endX = toEdge * _pixelsPerFrame + grip;
        // Select through the UI, the way a click would
        if (!_selectedClipIds.Contains(spec.ClipId))
            SetSelectedClips(LinkedUnlessAlt(spec.ClipId), spec.ClipId);
        // The down frame is clamped so a grab just before zero never reports a negative frame.
        int downFrame = Math.Max(0, (int)Math.Floor(startX / _pixelsPerFrame));
        BeginDrag(spec.LeftEdge ? DragKind.TrimLeft : DragKind.TrimRight, new ClipTag(spec.ClipId, trackIndex), downFrame);
        TimelineTrace.Mark("down", downFrame, toEdge);
        await Task.Delay(spec.PressMs);   // hold the grab
        var clock = Stopwatch.StartNew();
        var glide = new TaskCompletionSource();
        if (spec.High)
        {
            // Off the dispatcher: a dedicated thread paces the moves at the
            // spec's rate
            int pending = 0;
            var t = new Thread(() =>
            {
                TimeSpan period = TimeSpan.FromMilliseconds(1000.0 / spec.Hz);
                // Whole-pixel quantizer
                var frac = new Dalrenor.Core.Interaction.FracEmitter();
                int n = 0;
                // The extra 1 ms lets the final tick land at or past t2 = 1, so the glide ends
                // exactly on endX.
                while (clock.Elapsed.TotalMilliseconds < spec.GlideMs + 1)
                {
                    // Due times are n whole periods from the start, so a late tick does not push
                    // the later ones back; at 60 Hz they fall about 16.7 ms apart.
                    TimeSpan due = period * (++n);
                    while (clock.Elapsed < due) Thread.SpinWait(200);
                    double t2 = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / spec.GlideMs);
                    double rawX = startX + (endX - startX) * t2;
                    int frame = (int)Math.Floor(rawX / _pixelsPerFrame);
                    EmitDragKey(downFrame, frame);
                    Interlocked.Exchange(ref pending,
                        frac.Emit(rawX - spec.GrabPx, _pixelsPerFrame));
                }
                glide.TrySetResult();
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            t.Start();
            await glide.Task;
        }
        else
        {
            // Frame-paced on the dispatcher, like a real drag
            var paceFrac = new Dalrenor.Core.Interaction.FracEmitter();
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000.0 / spec.Hz);
            timer.IsRepeating = true;
            timer.Tick += (_, _) =>
            {
                double t2 = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / spec.GlideMs);
                // A held boundary moves no frame
                double rawX = startX + (endX - startX) * t2;
                // Moves are only emitted when the frame changes, with one final emit at the end of
                // the glide.
                if (t2 >= 1.0 || (int)Math.Floor(rawX / _pixelsPerFrame) - downFrame != _dragFrameDelta)
                    EmitDragKey(downFrame, (int)Math.Floor(rawX / _pixelsPerFrame), paceFrac.Emit(rawX - spec.GrabPx, _pixelsPerFrame));
                if (t2 >= 1.0)
                {
                    timer.Stop();
                    glide.TrySetResult();
                }
            };
            timer.Start();
            await glide.Task;
        }
        // The dwell before release mirrors a human pausing before letting go.
        await Task.Delay(spec.HoldMs);
        FlushTrimTarget();             // apply any final frame change deterministically
        TimelineTrace.Mark("up", _dragFrameDelta);
        // The release, through the same commit a real trim drag uses
        if (_session != null && (_dragKind == DragKind.TrimLeft || _dragKind == DragKind.TrimRight))
            CommitTrimDrag();
        TimelineTrace.Mark("up1");
        await Task.Delay(spec.RestMs);
    }

    /// <summary>One synthesized pointer move of a probe glide, fed to the live trim the way
    /// PointerMoved feeds it: the frame's distance from the grab frame. Off the UI thread it
    /// posts itself to the dispatcher.</summary>
    private void EmitDragKey(int downFrame, int frame, int wholePixelFrame = 0)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.High, () => EmitDragKey(downFrame, frame, wholePixelFrame));
            return;
        }
        int cursor = frame - downFrame;
        TimelineTrace.Mark("pm", frame, cursor);
        if (_dragKind is DragKind.TrimLeft or DragKind.TrimRight) QueueTrimTarget(cursor);
        TimelineTrace.Mark("pm1", _dragFrameDelta, wholePixelFrame);
    }

    // ---------- envelope cache ----------

    /// <summary>The cached envelope for a clip's media, re-checked against
    /// its file at most once per <see cref="WaveformRevalidateInterval"/>;
    /// a replaced or missing file evicts the entry on the spot.</summary>
    private WaveformEntry? GetValidWaveformEntry(Clip clip)
    {
        if (!_waveformCache.TryGetValue(clip.MediaRef, out WaveformEntry? entry) || entry.Envelope == null)
            return null;
        // Inside the interval the entry is trusted without touching the disk.
        if (DateTime.UtcNow - entry.LastCheckedUtc < WaveformRevalidateInterval)
            return entry;
        string? path = ResolveWaveformPath(clip.MediaRef);
        if (path != null && entry.Source.Matches(path))
        {
            // A match only refreshes the check time; the envelope itself is kept.
            var revalidated = entry with { LastCheckedUtc = DateTime.UtcNow };
            _waveformCache[clip.MediaRef] = revalidated;
            return revalidated;
        }
        _waveformCache.Remove(clip.MediaRef); // replaced or gone: miss on the spot
        return null;
    }

    /// <summary>Manifest media id → its resolved file path. Null when the
    /// entry is unknown or the file is missing.</summary>
    private string? ResolveWaveformPath(string mediaRef)
    {
        if (_session is not { } session || string.IsNullOrEmpty(mediaRef)) return null;
        MediaManifestEntry? entry =
            session.Manifest.Entries.FirstOrDefault(e => e.Id == mediaRef);
        string? path = entry == null ? null : session.Resolver.ResolvePath(entry);
        // A path that resolves but has no file on disk counts as unknown.
        return path != null && File.Exists(path) ? path : null;
    }

    private void AddClipWaveform(Clip clip, double fps,
        double vx, double cy, double vw, double ch)
    {
        // Lanes under 4 px draw neither a waveform nor a label.
        if (vw < 4) return;
        WaveformEntry? entry = GetValidWaveformEntry(clip);
        if (entry?.Envelope != null)
        {
            double scale = XamlRoot?.RasterizationScale ?? 1.0;
            // A NaN, infinite or non-positive raster scale falls back to 1 so the snapping below
            // stays finite.
            if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;
            double centerY = cy + ch / 2;
            // Amplitude leaves a 4 px margin at the top and bottom, with a floor of 1 px.
            double amp = Math.Max(1.0, ch / 2 - 4);
            // One device column per ~3 px, capped
            int cols = Math.Clamp(
                (int)Math.Ceiling(vw / 3),
                2, WaveformColumnsMax);
            double colSpan = vw / cols;

            float[] amps = WaveformSampler.SampleVisibleColumns(
                clip, fps, entry.Envelope, _pixelsPerFrame, vx, vx + vw, cols);

            // ONE stroked path: each column is a vertical line about the
            // center
            var geo = new PathGeometry();
            for (int i = 0; i < cols; i++)
            {
                // The stroke sits on the physical raster column
                double x = (Math.Floor(LocalX(vx + (i + 0.5) * colSpan) * scale) + 0.5) / scale;
                double a = amps[i] * amp;
                if (a <= 0) continue;  // zero-height path draws nothing, but builds a figure
                var fig = new PathFigure { StartPoint = new Point(x, centerY - a), IsClosed = false, IsFilled = false };
                fig.Segments.Add(new LineSegment { Point = new Point(x, centerY + a) });
                geo.Figures.Add(fig);
            }
            var zero = new Line { X1 = LocalX(vx), X2 = LocalX(vx + vw), Y1 = centerY, Y2 = centerY,
                Stroke = AppTheme.Text.MutedBrush, StrokeThickness = 0.5, IsHitTestVisible = false };
            AddLaneChild(zero);
            var path = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geo, Stroke = AppTheme.Text.SecondaryBrush, StrokeThickness = 1.2,
                StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat,
                UseLayoutRounding = true,
                // Unpicked
                IsHitTestVisible = false,
            };
            AddLaneChild(path);
        }
        else
        {
            // Below the width gate no state label is drawn
            EnsureClipVisual(clip);
            // This is read straight from the cache, so a stale entry still informs the label.
            WaveformEntry? cached = _waveformCache.TryGetValue(clip.MediaRef, out var surf)
                ? surf : null;
            if (vw >= WaveformStateMinWidth)
                AddWaveformStateLabel(vx, cy, vw, ch, cached);
        }
    }
}
