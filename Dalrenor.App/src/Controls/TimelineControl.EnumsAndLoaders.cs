/*
 * Holds the timeline's private enums for drag state, mark dragging, track header actions and
 * waveform status, a COM interop interface for creating an input cursor from a cursor handle, and
 * two asset loaders. DecodeStripPixelsAsync turns a thumbnail strip file into premultiplied BGRA
 * pixels. LoadWaveformAsync takes an audio envelope from a disk cache or extracts it, stores a
 * ready or failed entry in _waveformCache and requests a redraw. It keeps at most one load per
 * media reference through _waveformInflight, and drops results whose generation no longer equals
 * _waveformGeneration.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Media.Audio;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace Dalrenor.App.Controls;

public sealed partial class TimelineControl : UserControl
{
    private enum DragKind
    {
        None,
        Move,
        TrimLeft,
        TrimRight,
        Transition,
    }

    private enum MarkDragKind
    {
        None,
        In,
        Out,
    }

    public enum SelectForwardScope
    {
        Track,
        AllTracks,
    }

    private enum TrackHeaderAction
    {
        ToggleMuted,
        ToggleHidden,
        ToggleLocked,
    }

    private enum WaveformStatus
    {
        Ready,
        NoAudio,
        Error,
        Offline,
    }

    /// <summary>
    /// Declared as IUnknown-based, so the first three methods occupy the IInspectable vtable slots
    /// and keep CreateFromHCursor at its proper position.
    /// </summary>
    [ComImport]
    [Guid("AC6F5065-90C4-46CE-BEB7-05E138E54117")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInputCursorStaticsInterop
    {
        [PreserveSig]
        int GetIids(out uint iidCount, out nint iids);

        [PreserveSig]
        int GetRuntimeClassName(out nint className);

        [PreserveSig]
        int GetTrustLevel(out int trustLevel);

        [PreserveSig]
        int CreateFromHCursor(nint cursor, out nint inputCursor);
    }

    /// <summary>
    /// Width and height are the oriented dimensions, matching the buffer after EXIF rotation, so a
    /// 100x200 image tagged as rotated 90 degrees yields 200x100.
    /// </summary>
    private static async Task<StripPixels?> DecodeStripPixelsAsync(string thumbPath)
    {
        if (!File.Exists(thumbPath))
            return null;

        var file = await StorageFile.GetFileFromPathAsync(thumbPath);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        return new StripPixels(
            pixelData.DetachPixelData(),
            (int)decoder.OrientedPixelWidth,
            (int)decoder.OrientedPixelHeight);
    }

    private async void LoadWaveformAsync(string mediaRef, string path, long generation)
    {
        // A request for a media reference that is already loading returns at once and leaves
        // caching to the running load.
        if (_waveformInflight.ContainsKey(mediaRef))
            return;

        // Captured before any decode so that a file changed during extraction can be detected
        // afterwards.
        var identity = WaveformFileIdentity.Capture(path);
        var cts = new CancellationTokenSource();
        _waveformInflight[mediaRef] = cts;
        try
        {
            try
            {
                var diskCache = new WaveformDiskCache();
                WaveformEnvelope envelope;
                // A disk-cached envelope is used only while the file still matches the captured
                // identity; otherwise it is extracted again.
                if (diskCache.TryLoad(path, MaxStillTiles, out WaveformEnvelope? cached)
                    && cached is not null
                    && identity.Matches(path))
                {
                    envelope = cached;
                }
                else
                {
                    envelope = await new WaveformExtractor()
                        .ExtractEnvelopeAsync(path, MaxStillTiles, cts.Token)
                        .ConfigureAwait(true);
                    if (!identity.Matches(path))
                    {
                        // A stale generation discards the result without caching a failure.
                        if (generation != _waveformGeneration)
                            return;
                        _waveformCache[mediaRef] = WaveformEntry.FailedOf(
                            WaveformStatus.Error, identity, "Source changed during decode.");
                        RequestVisualRedraw();
                        return;
                    }
                    // Saved only after the identity check, so an envelope from a changed source
                    // never reaches the disk cache.
                    diskCache.Save(path, envelope);
                }

                // Results started under an older generation are dropped, so the cache is not
                // filled with data from a superseded load.
                if (generation != _waveformGeneration)
                    return;
                _waveformCache[mediaRef] = WaveformEntry.ReadyOf(envelope, identity);
                RequestVisualRedraw();
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException ex) when (IsNoAudioFailure(ex))
            {
                // Failures that IsNoAudioFailure accepts are recorded as NoAudio rather than
                // Error, letting the timeline tell silent media from broken media.
                if (generation != _waveformGeneration)
                    return;
                _waveformCache[mediaRef] = WaveformEntry.FailedOf(WaveformStatus.NoAudio, identity, ex.Message);
                RequestVisualRedraw();
            }
            catch (Exception ex)
            {
                if (generation != _waveformGeneration)
                    return;
                _waveformCache[mediaRef] = WaveformEntry.FailedOf(WaveformStatus.Error, identity, ex.Message);
                RequestVisualRedraw();
            }
        }
        finally
        {
            // Removes the entry only if it still holds this call's token source, so a newer
            // registration under the same key survives; the source is disposed on every path.
            if (_waveformInflight.TryGetValue(mediaRef, out var current) && ReferenceEquals(current, cts))
                _waveformInflight.Remove(mediaRef);
            cts.Dispose();
        }
    }
}
