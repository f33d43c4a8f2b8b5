// STAND-IN for the ThorVG vector renderer's .NET binding (Evergine.Bindings.ThorVG), which is not served here and
// whose native library Debian does not ship. It carries only the calls ThorVgLottieEngine makes. A renderer is not
// rebuilt: engine start-up answers NotSupported, so Lottie layers report "ThorVG engine initialization failed" and
// every other call refuses likewise.
namespace Evergine.Bindings.ThorVG;

public enum Tvg_Result
{
    Success = 0,
    InvalidArguments,
    InsufficientCondition,
    FailedAllocation,
    MemoryCorruption,
    NotSupported,
    Unknown,
}

public enum Tvg_Colorspace
{
    ABGR8888 = 0,
    ARGB8888,
    ABGR8888S,
    ARGB8888S,
}

public static unsafe class ThorVG
{
    public static Tvg_Result tvg_engine_init(uint threads) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_font_load_data(string name, byte* data, uint size, string mimetype, bool copy) => Tvg_Result.NotSupported;

    public static IntPtr tvg_animation_new() => IntPtr.Zero;

    public static IntPtr tvg_animation_get_picture(IntPtr animation) => IntPtr.Zero;

    public static Tvg_Result tvg_animation_set_frame(IntPtr animation, float frame) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_animation_del(IntPtr animation) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_picture_set_asset_resolver(IntPtr picture, delegate* unmanaged[Cdecl]<IntPtr, byte*, void*, byte> resolver, void* data) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_picture_load_data(IntPtr picture, byte* data, uint size, string mimetype, string? resourcePath, bool copy) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_picture_set_size(IntPtr picture, float width, float height) => Tvg_Result.NotSupported;

    public static IntPtr tvg_swcanvas_create() => IntPtr.Zero;

    public static Tvg_Result tvg_swcanvas_set_target(IntPtr canvas, uint* buffer, uint stride, uint width, uint height, Tvg_Colorspace colorspace) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_canvas_push(IntPtr canvas, IntPtr paint) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_canvas_update(IntPtr canvas) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_canvas_draw(IntPtr canvas, bool clear) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_canvas_sync(IntPtr canvas) => Tvg_Result.NotSupported;

    public static Tvg_Result tvg_canvas_destroy(IntPtr canvas) => Tvg_Result.NotSupported;
}
