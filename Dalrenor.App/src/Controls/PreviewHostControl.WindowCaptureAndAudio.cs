/*
 * Captures pixels of the whole window or of the preview image to PNG files, prepares the audio
 * program for playback, and writes a one-time JPEG thumbnail into a saved project package. Both
 * capture paths render a visual with RenderTargetBitmap and encode its BGRA pixels as
 * premultiplied-alpha PNG at 96 DPI. EnsurePlaybackAudioAsync decodes the timeline for the active
 * tab, mixes it, loads the mix into _audioPlayback and reports the outcome through SetAudioStatus.
 * Calls to it share _audioCts, so starting a new one cancels the previous one. The audio and
 * thumbnail paths both read _session before awaiting and drop their result if the session has
 * changed by the time the await finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Dalrenor.App.Services;
using Dalrenor.Core;
using Dalrenor.Core.Models;
using Dalrenor.Core.IO;
using Dalrenor.Core.Preview;
using Dalrenor.Core.Session;
using Dalrenor.Media.Audio;
using Dalrenor.Media;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Dalrenor.App.Controls
{
    public sealed partial class PreviewHostControl : UserControl
    {
        internal async Task CaptureWindowAsync(string outputPath)
        {
            // Capture the whole window content as a PNG at the given path.
            var content = XamlRoot?.Content
                ?? throw new InvalidOperationException("XamlRoot content unavailable.");
            var rtb = new RenderTargetBitmap();
            await rtb.RenderAsync(content);
            var pixels = await rtb.GetPixelsAsync();
            var source = pixels.ToArray();

            // The PNG is encoded into memory before any directory or file is created. A render or
            // encode failure therefore leaves no empty file at outputPath.
            using var buffer = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, buffer);
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, source);
            await encoder.FlushAsync();

            var directory = Path.GetDirectoryName(outputPath);
            // GetDirectoryName gives null or an empty string for a bare file name, and then no
            // directory is created.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using var input = buffer.AsStreamForRead();
            // After encoding, the stream sits at its end. Without this rewind, CopyToAsync would
            // copy nothing and the file would be empty.
            input.Position = 0;
            using var file = File.Create(outputPath);
            await input.CopyToAsync(file);
        }

        private async Task<string> CaptureFrameAsync()
        {
            // Capture the rendered preview image.
            var rtb = new RenderTargetBitmap();
            await rtb.RenderAsync(PreviewImage);
            var pixels = await rtb.GetPixelsAsync();

            var root = Path.Combine(UserDataRoots.LocalAppDataRoot, "captures");
            Directory.CreateDirectory(root);
            // The name is built from the local time down to milliseconds. File.Create truncates
            // any file that already has the same name.
            var path = Path.Combine(root, $"frame-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            using (var stream = File.Create(path))
            {
                var encoder = await BitmapEncoder.CreateAsync(
                    BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels.ToArray());
                await encoder.FlushAsync();
            }

            return path;
        }

        private async Task<bool> EnsurePlaybackAudioAsync()
        {
            // Both conditions must hold, because _audioProgram is only set after TryLoad succeeds.
            if (_audioPlayback.IsReady && _audioProgram is not null) return true;
            var session = _session;
            if (session is null)
            {
                SetAudioStatus("Audio unavailable: no timeline.");
                return false;
            }

            // The Timeline tab plays the session's active timeline. Other tabs use
            // _sourceAudioTimeline, which may be null.
            var timeline = _tabs.IsTimeline ? session.ActiveTimeline : _sourceAudioTimeline;
            if (timeline is null)
            {
                if (SourceMonitorPlayback.IsSequence(_tabs.Active.MediaType))
                    SetAudioStatus("Nested sequences play on the Timeline tab.");
                else SetAudioStatus(null);
                return false;
            }

            // Cancelling the earlier token makes any call still decoding return false. That call
            // either fails the check after its await or ends in the cancellation catch.
            _audioCts?.Cancel();
            _audioCts = new CancellationTokenSource();
            var cancellationToken = _audioCts.Token;
            SetAudioStatus("Preparing audio…");

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the status updates and
                // field writes below happen there.
                var decoded = await _audioDecoder.DecodeAsync(
                    timeline,
                    session.Resolver.ResolvePath,
                    cancellationToken: cancellationToken,
                    timelineLookup: SessionTimelineLookup.For(session)).ConfigureAwait(true);
                // The session may have been replaced while decoding. In that case the result is
                // discarded.
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(session, _session)) return false;
                if (decoded.Segments.Count == 0)
                {
                    // The first diagnostic's reason is shown, or a default text. It is replaced
                    // with a repair hint when the timeline has video whose linked audio can be
                    // restored.
                    var reason = decoded.Diagnostics.FirstOrDefault()?.Reason ?? "no active audio clips.";
                    if (TimelineHasRepairableVideo(session, timeline))
                        reason = "clips lack linked audio: Edit > Restore Linked Audio";
                    SetAudioStatus($"Audio unavailable: {ShortStatus(reason)}");
                    return false;
                }

                var program = decoded.Mix(timeline);
                if (!_audioPlayback.TryLoad(program, out var error))
                {
                    SetAudioStatus($"Audio device unavailable: {ShortStatus(error)}");
                    return false;
                }

                // Stored only after a successful load, so the early-return check above never sees
                // a program that failed to load.
                _audioProgram = program;
                var applied = decoded.Effects.Count(effect => effect.State == TimelineAudioEffectState.Applied);
                var managed = decoded.Effects.Count(effect => effect.State == TimelineAudioEffectState.Bypassed);
                var unavailable = decoded.Effects.Count(effect => effect.State == TimelineAudioEffectState.Unavailable);
                var parts = new List<string> { "Audio ready" };
                if (applied > 0) parts.Add($"{applied} effect(s) applied");
                if (managed > 0) parts.Add($"{managed} effect(s) bypassed");
                if (unavailable > 0) parts.Add($"{unavailable} effect(s) unavailable");
                // Example: 2 applied effects, 1 bypassed effect and 3 diagnostics give "Audio
                // ready · 2 effect(s) applied · 1 effect(s) bypassed · 3 source(s) skipped".
                if (decoded.Diagnostics.Count > 0) parts.Add($"{decoded.Diagnostics.Count} source(s) skipped");
                SetAudioStatus(string.Join(" · ", parts));
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation from this call's own token is swallowed quietly. The status
                // text is left to whichever call replaced this one. Other cancellations fall
                // through to the general handler.
                return false;
            }
            catch (Exception ex)
            {
                SetAudioStatus($"Audio unavailable: {ShortStatus(ex.Message)}");
                return false;
            }
        }
        /// Render a still frame of the active timeline at the timeline
        /// playhead to the `thumbnail.jpg` slot in the open project's
        /// package. Runs only for a saved (not dirty) session; a project
        /// that already has a thumbnail keeps it.
        private async Task RenderProjectThumbnailAsync()
        {
            var session = _session;
            if (session is null || session.IsDirty) return;
            var path = session.PackagePath;
            if (string.IsNullOrEmpty(path) || _provider is null) return;
            var target = Path.Combine(path, "thumbnail.jpg");
            // Keep an existing thumbnail.
            if (File.Exists(target)) return;
            // Write to a temp file first, then move it into place.
            var temp = target + ".tmp";
            try
            {
                var timeline = session.ActiveTimeline;
                // Clamping keeps the requested frame inside the timeline. With TotalFrames of 0,
                // the upper bound becomes Max(0, -1) = 0, so frame 0 is requested.
                var playhead = Math.Clamp(_timelinePlayhead, 0,
                    Math.Max(0, timeline.TotalFrames - 1));
                using var frame = await _provider
                    .GetCompositedFrameAsync(timeline, playhead);
                // No thumbnail is written when no frame was produced or the session changed during
                // rendering.
                if (frame is null || !ReferenceEquals(session, _session)) return;
                using var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder
                    .CreateAsync(BitmapEncoder.JpegEncoderId, stream);
                // JPEG has no alpha channel, so alpha is ignored.
                encoder.SetPixelData(BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore,
                    (uint)frame.Width, (uint)frame.Height, 96, 96,
                    EncodeDisplayBgra(frame));
                // The width is capped at 640 and the height is scaled to keep the aspect ratio.
                // For example, 1920x1080 becomes 640x360. The long multiply avoids int overflow.
                // The floor of 1 keeps a very wide frame such as 2000x1 from scaling to zero
                // height (640*1/2000 = 0).
                var thumbWidth = (uint)Math.Min(640, frame.Width);
                encoder.BitmapTransform.ScaledWidth = thumbWidth;
                encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(
                    1L, frame.Height * (long)thumbWidth / frame.Width);
                await encoder.FlushAsync();
                // The encoder leaves the stream at its end, so it is rewound before copying.
                stream.Seek(0);
                // Close the file before the rename so no handle outlives
                // the move.
                await using (var file = new FileStream(temp, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                {
                    await stream.AsStreamForRead().CopyToAsync(file);
                }
                // Move into place so a reader never sees a half-written jpg.
                File.Move(temp, target, overwrite: false);
            }
            catch (Exception)
            {
                // Never fail a save over a cosmetic artifact.
                try { File.Delete(temp); } catch { }
            }
        }
    }
}
