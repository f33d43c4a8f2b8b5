using System.Runtime.InteropServices;
using Microsoft.UI.Input;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Bitmap cursors for the preview's rotation ring: a curved double arrow turned to one of eight 45° directions,
/// made as a Win32 cursor and handed to WinUI through InputCursor's HCURSOR interop.
/// </summary>
internal static unsafe class CustomCursorFactory
{
    private const int BaseSize = 32;
    private static readonly Guid InputCursorStaticsInteropId = new("ac6f5065-90c4-46ce-beb7-05e138e54117");

    /// <summary>Cursor edge in physical pixels for a display scale: 32 at 100 %, kept within 16..128.</summary>
    public static int PixelSizeForScale(double scale) =>
        Math.Clamp((int)Math.Round(BaseSize * (double.IsFinite(scale) && scale > 0 ? scale : 1.0)), 16, 128);

    /// <summary>
    /// The rotate cursor for <paramref name="bucket"/>, a corner's outward direction in 45° steps (0 = right, then
    /// clockwise on screen, as <c>PreviewTransformHandles.RotateCursorBucketForAngle</c> counts), or null when none can be made.
    /// </summary>
    public static InputCursor? CreateRotateCursor(int bucket, int pixelSize)
    {
        if (!OperatingSystem.IsWindows()) return null;
        IntPtr color = IntPtr.Zero, mask = IntPtr.Zero;
        try
        {
            var bgra = DrawRotateArrow(bucket, pixelSize);
            fixed (byte* bits = bgra) color = CreateBitmap(pixelSize, pixelSize, 1, 32, bits);
            // An all-zero AND mask lets the colour bitmap's alpha decide what shows.
            mask = CreateBitmap(pixelSize, pixelSize, 1, 1, null);
            var info = new IconInfo { Icon = 0, HotspotX = pixelSize / 2, HotspotY = pixelSize / 2, Mask = mask, Color = color };
            var cursor = CreateIconIndirect(ref info);
            if (cursor == IntPtr.Zero) return null;
            using var statics = WinRT.ActivationFactory.Get("Microsoft.UI.Input.InputCursor", InputCursorStaticsInteropId);
            var self = statics.ThisPtr;
            // IInputCursorStaticsInterop::CreateFromHCursor follows IInspectable's six methods.
            var createFromHCursor = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)(*(void***)self)[6];
            IntPtr result;
            Marshal.ThrowExceptionForHR(createFromHCursor(self, cursor, &result));
            try { return InputCursor.FromAbi(result); }
            finally { Marshal.Release(result); }
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (color != IntPtr.Zero) DeleteObject(color);
            if (mask != IntPtr.Zero) DeleteObject(mask);
        }
    }

    /// <summary>A white arc with a black rim and arrow-tipped ends, centred on the bucket's direction; opaque or clear pixels only.</summary>
    private static byte[] DrawRotateArrow(int bucket, int size)
    {
        var pixels = new byte[size * size * 4];
        double center = size / 2.0, radius = size * 0.3, half = Math.Max(1.0, size / 20.0);
        double direction = ((bucket % 8) + 8) % 8 * 45.0;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            double dx = x + 0.5 - center, dy = y + 0.5 - center;
            double off = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius);
            double angle = Math.Atan2(dy, dx) * 180 / Math.PI - direction;
            angle = Math.Abs(angle - 360 * Math.Round(angle / 360));
            // The stroke runs ±40°; from there to ±60° it widens then narrows to a point: the arrow heads.
            double reach = angle <= 40 ? half : angle <= 60 ? 2.6 * half * (60 - angle) / 20 : -1;
            if (reach < 0 || off > reach + 1) continue;
            byte shade = off <= reach ? (byte)255 : (byte)0;
            int i = (y * size + x) * 4;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = shade;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int Icon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, void* bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);
}
