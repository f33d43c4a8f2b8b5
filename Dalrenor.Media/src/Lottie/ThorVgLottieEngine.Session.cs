/*
 * Builds a ThorVG rendering session for a Lottie animation. Create allocates native objects and GC
 * handles one step at a time, and if any step fails the catch releases whatever already exists
 * before rethrowing. On success every one of them is passed to the new session, which then holds
 * them.
 */
using System.Runtime.InteropServices;
using Dalrenor.Core.Lottie;
using Evergine.Bindings.ThorVG;

namespace Dalrenor.Media.Lottie;

public sealed partial class ThorVgLottieEngine
{
    private sealed partial class ThorVgSession
    {
        /// <summary>
        /// Loads the animation into a ThorVG picture sized to the target, with embedded assets resolved from memory,
        /// and a software canvas drawing straight-alpha RGBA into a pinned scratch buffer.
        /// </summary>
        public static unsafe ThorVgSession Create(
            byte[] animationJson,
            IReadOnlyDictionary<string, byte[]> embeddedAssets,
            string? resourceDirectory,
            LottieMetadata metadata,
            int width,
            int height)
        {
            var animation = ThorVG.tvg_animation_new();
            if (animation == IntPtr.Zero) throw new InvalidOperationException("ThorVG could not create an animation.");
            IntPtr canvas = IntPtr.Zero;
            GCHandle assets = default, pin = default;
            try
            {
                var picture = ThorVG.tvg_animation_get_picture(animation);
                // The GC handle gives the native resolver callback a pointer back to the managed
                // asset dictionary, so it stays allocated for as long as the picture may resolve
                // assets.
                assets = GCHandle.Alloc(embeddedAssets);
                Check(ThorVG.tvg_picture_set_asset_resolver(picture, &ResolveEmbeddedAsset, (void*)GCHandle.ToIntPtr(assets)), "set the asset resolver");
                // fixed pins the JSON bytes only for the duration of the load call.
                fixed (byte* json = animationJson)
                    Check(ThorVG.tvg_picture_load_data(picture, json, (uint)animationJson.Length, "lottie", resourceDirectory, true), "load the animation");
                Check(ThorVG.tvg_picture_set_size(picture, width, height), "size the picture");

                // Four bytes per pixel; checked turns an overflowing size into an exception
                // instead of a short buffer.
                var scratch = new byte[checked(width * height * 4)];
                // The scratch buffer is pinned because the canvas keeps its address and draws into
                // it on later frames.
                pin = GCHandle.Alloc(scratch, GCHandleType.Pinned);
                canvas = ThorVG.tvg_swcanvas_create();
                if (canvas == IntPtr.Zero) throw new InvalidOperationException("ThorVG could not create a canvas.");
                // The stride is given in pixels and equals the width, so rows are packed with no
                // padding.
                Check(ThorVG.tvg_swcanvas_set_target(canvas, (uint*)pin.AddrOfPinnedObject(), (uint)width, (uint)width, (uint)height,
                    Tvg_Colorspace.ABGR8888S), "set the canvas target");
                Check(ThorVG.tvg_canvas_push(canvas, picture), "add the picture");
                return new ThorVgSession(animation, canvas, metadata, width, height, scratch, pin, assets);
            }
            catch
            {
                // This cleanup covers a failure at any step; the canvas and the handles are freed
                // only when they were actually created.
                if (canvas != IntPtr.Zero) ThorVG.tvg_canvas_destroy(canvas);
                ThorVG.tvg_animation_del(animation);
                if (pin.IsAllocated) pin.Free();
                if (assets.IsAllocated) assets.Free();
                throw;
            }
        }

        /// <summary>
        /// Turns any ThorVG result other than Success into an exception that names the step that
        /// failed.
        /// </summary>
        private static void Check(Tvg_Result result, string step)
        {
            if (result != Tvg_Result.Success) throw new InvalidOperationException($"ThorVG could not {step}: {result}");
        }
    }
}
