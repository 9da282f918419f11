using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using KSP.UI.Screens;

namespace RealCam
{
    /// <summary>
    /// Camera image pipeline, attached to a camera as an image effect:
    ///
    ///  1. Auto exposure: a small copy of the source image is read back from the GPU and its average
    ///     luminance between two percentiles is found. The adapted luminance follows that reading
    ///     exponentially, and the gain brings it towards mid grey within fixed limits.
    ///
    ///  2. Lens distortion: the source is resampled through a coarse grid of screen positions
    ///     ([DistortParams]). Barrel (positive magnitude) or pincushion (negative magnitude), after
    ///     a linear zoom about the centre.
    ///
    ///  3. Chromatic aberration: the image is drawn three times, tinted red, green and blue, with the
    ///     green and blue source points pushed further along the offset from the centre.
    ///
    ///  4. Vignette: the grid is darkened towards the edges, baked into its vertex colours together
    ///     with the exposure gain.
    ///
    ///  5. Film grain: one of a few noise textures centred on mid grey, alpha-blended over the
    ///     finished image at a random offset each frame.
    ///
    /// All drawing is done with GL in UV space into the destination texture. Without an additive
    /// shader only the lens warp is applied, and the image is never brightened.
    /// </summary>
    public sealed class RealCamPost : MonoBehaviour
    {
        const int GridX = 48;
        const int GridY = 27;
        const int MeterW = 32;
        const int MeterH = 18;
        const float MinGain = 0.6f;
        const float TargetLum = 0.5f;                       // mid-grey the meter drives towards
        const float MaxGain = 4f;
        const float VignetteSmoothness = 0.6f;
        const int GrainTexSize = 128;                       // power of two
        const int GrainFrames = 4;                          // noise textures, cycled by frame count
        static Material addMat, copyMat, alphaMat;
        static bool shadersResolved;
        static Texture2D[] grainTex;

        // --- per-instance settings ---
        public float Weight;                                 // overall blend, 0..1
        public float Distortion;                             // fish-eye magnitude; negative = pincushion
        public float DistortionScale = 1f;
        public float Chromatic;
        public float Vignette;
        public float Grain;                                   // grain strength
        public float GrainSize = 1f;                          // grain scale, at least 0.3
        public bool AutoExposure;
        public float Exposure = 1f;                          // linear multiplier of the auto-exposure gain
        public float MinEv;                                   // bounds of the metered luminance, in EV
        public float MaxEv;
        public float AdaptUp = 2f;                           // adaptation rate when the scene gets brighter (1/s)
        public float AdaptDown = 1f;                         // adaptation rate when the scene gets darker (1/s)
        public float FilterLow = 50f;                        // [%] luminance percentiles the metering averages between
        public float FilterHigh = 95f;

        // --- metering state ---
        RenderTexture meterRt;
        bool meterPending;
        float[] lums;
        float meteredLum = -1f;                              // latest async reading; < 0 until first arrives
        float adaptedLum = -1f;                              // the adapted estimate of it

        public static void ResolveShaders()
        {
            if (shadersResolved)
            {
                return;
            }
            // Set before the lookups, so resolution runs once per process even when every shader
            // is missing; the materials then stay null.
            shadersResolved = true;

            // MakeMat takes the first name that is found and supported, so the order sets the
            // preference.
            addMat = MakeMat(
                "Legacy Shaders/Particles/Additive",
                "Particles/Additive",
                "KSP/Particles/Additive",
                "Mobile/Particles/Additive");

            copyMat = MakeMat("Hidden/BlitCopy");            // plain copy pass

            alphaMat = MakeMat("UI/Default", "Sprites/Default",
                "Legacy Shaders/Particles/Alpha Blended", "KSP/Particles/Alpha Blended");
            // The particle shaders multiply by twice _TintColor, so 0.5 grey leaves the vertex
            // colour as the only factor.
            if (addMat != null && addMat.HasProperty("_TintColor"))
            {
                addMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }
            if (alphaMat != null && alphaMat.HasProperty("_TintColor"))
            {
                alphaMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }

            Debug.Log("[RealCam] shaders: additive=" + Name(addMat) + " copy=" + Name(copyMat)
                + " alpha=" + Name(alphaMat));
            if (addMat == null)
            {
                Debug.LogWarning("[RealCam] no additive shader: chromatic, vignette and exposure brightening disabled");
            }
        }

        static string Name(Material m) => m == null ? "<none>" : m.shader.name;

        static Material MakeMat(params string[] names)
        {
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                if (s != null && s.isSupported)
                {
                    var m = new Material(s);
                    m.hideFlags = HideFlags.HideAndDontSave;
                    return m;
                }
            }
            return null;
        }

        void OnDestroy()
        {
            if (meterRt != null)
            {
                meterRt.Release();
                Destroy(meterRt);
            }
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            if (Weight <= 0f)
            {
                // Nothing is metered while the weight is zero, so the adapted luminance stays
                // where it was.
                Graphics.Blit(src, dst);
                return;
            }

            // On any failure fall back to a straight copy, turn the effect off and tell the player.
            try
            {
                Meter(src);
                Compose(src, dst);
                DrawGrain(dst);
            }
            catch (Exception e)
            {
                Debug.LogError("[RealCam] post effect failed, turning it off: " + e);
                ScreenMessages.PostScreenMessage("RealCam: camera effects hit an error and were turned off (see KSP.log). Pick a lens or look to retry.",
                    8f, ScreenMessageStyle.UPPER_LEFT);
                // Disabling stops further OnRenderImage calls, and the copy below still fills dst
                // for this frame.
                enabled = false;
                Graphics.Blit(src, dst);
            }
        }

        // ---------------- metering ----------------

        void Meter(RenderTexture src)
        {
            // Without auto exposure or async readback the gain stays neutral.
            if (!AutoExposure || !SystemInfo.supportsAsyncGPUReadback)
            {
                // Reset so that turning auto exposure back on jumps to the latest reading instead
                // of adapting from an old estimate.
                adaptedLum = -1f;
                return;
            }

            // At most one readback is in flight. The reading used below comes from an earlier
            // frame, so the meter lags the image.
            if (!meterPending)
            {
                if (meterRt == null)
                {
                    meterRt = new RenderTexture(MeterW, MeterH, 0, RenderTextureFormat.ARGB32);
                    // HideAndDontSave keeps it out of the scene and from being unloaded with it,
                    // so OnDestroy has to free it.
                    meterRt.hideFlags = HideFlags.HideAndDontSave;
                    meterRt.Create();
                }
                Graphics.Blit(src, meterRt);
                meterPending = true;
                AsyncGPUReadback.Request(meterRt, 0, OnMeter);
            }

            if (meteredLum < 0f)
            {
                return;                          // no reading yet: don't move the gain off neutral
            }
            if (adaptedLum < 0f)
            {
                adaptedLum = meteredLum;         // first reading: take it as it is
                return;
            }

            float k = meteredLum > adaptedLum ? AdaptUp : AdaptDown;
            // Frame-rate independent: with k = 2 per second, a 0.5 s frame closes 1 - e^-1 ≈ 63%
            // of the gap, and two 0.25 s frames close the same share. Unscaled time keeps pause
            // and time warp out of the adaptation speed.
            adaptedLum += (meteredLum - adaptedLum) * (1f - Mathf.Exp(-Time.unscaledDeltaTime * k));
        }

        // Rec. 709 luminance of each metered pixel, sorted, then averaged between the two percentiles.
        void OnMeter(AsyncGPUReadbackRequest req)
        {
            meterPending = false;
            // Unity's overloaded == makes this true once the component is destroyed, and the
            // callback can arrive after OnDestroy. meterPending is cleared first so a failed
            // request does not block the next one.
            if (req.hasError || this == null)
            {
                return;
            }
            NativeArray<Color32> px = req.GetData<Color32>(0);
            int n = px.Length;
            if (n == 0)
            {
                return;
            }
            if (lums == null || lums.Length != n)
            {
                lums = new float[n];
            }
            for (int i = 0; i < n; ++i)
            {
                Color32 c = px[i];
                // ARGB32 holds 0..255 per channel, so luminance lands in 0..1 and source pixels
                // brighter than white count as 1.
                lums[i] = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
            }
            Array.Sort(lums);
            // The 32x18 readback gives n = 576. With 50% and 95%, from = 288 and to = 547, so 259
            // sorted values are averaged. Because to is at least from + 1, the divisor is never
            // zero, and equal percentiles still average one value.
            int from = Mathf.Clamp((int)(n * Mathf.Min(FilterLow, FilterHigh) / 100f), 0, n - 1);
            int to = Mathf.Clamp((int)(n * Mathf.Max(FilterLow, FilterHigh) / 100f), from + 1, n);
            float s = 0f;
            for (int i = from; i < to; ++i)
            {
                s += lums[i];
            }
            meteredLum = s / (to - from);
        }

        float CurrentGain()
        {
            if (!AutoExposure || adaptedLum < 0f)
            {
                return 1f;
            }
            // The adapted luminance, clamped to 2^(EV - 3) over the EV range; the gain then brings it
            // to mid grey, within MinGain..MaxGain.
            float clampedLum = Mathf.Clamp(adaptedLum, Mathf.Pow(2f, Mathf.Min(MinEv, MaxEv) - 3f),
                                           Mathf.Pow(2f, Mathf.Max(MinEv, MaxEv) - 3f));
            // Example: Exposure 1 and adapted luminance 0.25 give gain 2. With MinEv 0 a
            // luminance of 0.05 is raised to 0.125, giving 4, the MaxGain limit.
            return Mathf.Clamp(Exposure * TargetLum / Mathf.Max(clampedLum, 0.0001f), MinGain, MaxGain);
        }

        readonly struct DistortParams
        {
            readonly bool active;                        // lens off: UV goes through untouched
            readonly bool barrel;                        // + = barrel, - = pincushion
            readonly float theta;                        // view angle in radians (inverted for pincushion)
            readonly float sigma;                        // 2*tan(theta/2)
            readonly float invScale;                     // > 1 magnifies the centre, < 1 zooms out

            public DistortParams(float intensity, float scale)
            {
                invScale = 1f / scale;
                active = Mathf.Abs(intensity) > 0.01f;
                // 1.6 degrees per unit of magnitude, capped at 160: tan(theta/2) diverges at 180.
                float v = 1.6f * Mathf.Max(Mathf.Abs(intensity), 1f);
                float angle = Mathf.Deg2Rad * Mathf.Min(160f, v);
                sigma = 2f * Mathf.Tan(angle * 0.5f);
                barrel = intensity >= 0f;
                // Pincushion keeps the reciprocal of the angle; 80 degrees gives theta ≈ 0.716.
                theta = barrel ? angle : 1f / angle;
            }

            // Scales about the centre first, then bends the offset from the centre radially.
            public Vector2 Distort(Vector2 uv)
            {
                var c = new Vector2(0.5f, 0.5f);
                // The zoom comes first, so the fixed ring at 0.5 is measured in zoomed
                // coordinates. DistortionScale 2 gives invScale 0.5, and the corner (1,1) samples
                // (0.75, 0.75).
                uv = (uv - c) * invScale + c;
                if (!active)
                {
                    return uv;
                }
                Vector2 d = uv - c;
                float r = d.magnitude;
                if (r < 1e-6f)
                {
                    return uv;                       // the centre maps to itself
                }
                // Barrel: tan(min(r*theta, 1.5))/(r*sigma). Pincushion: theta*atan(r*sigma)/r.
                float q = barrel
                    ? Mathf.Tan(Mathf.Min(r * theta, 1.5f)) / (r * sigma)
                    : (1f / r) * theta * Mathf.Atan(r * sigma);
                return uv + d * (q - 1f);
            }
        }

        // ---------------- draw ----------------

        void Compose(RenderTexture src, RenderTexture dst)
        {
            float w = Weight;
            float amt = Distortion * w;                  // signed fish-eye magnitude; negative = pincushion
            // Mathf.Lerp clamps the weight, so the scale stays between 1 and DistortionScale and
            // never goes below 0.01, which keeps 1/scale in DistortParams finite.
            float scale = Mathf.Lerp(1f, Mathf.Max(DistortionScale, 0.01f), w);
            float chroma = addMat != null ? Chromatic * w : 0f;
            float vig = addMat != null ? Vignette * w : 0f;
            float gain = Mathf.Lerp(1f, CurrentGain(), w);
            if (addMat == null)
            {
                // Without the additive shader there is nothing to brighten with.
                gain = Mathf.Min(gain, 1f);
            }

            bool warp = Mathf.Abs(amt) > 0.01f || Mathf.Abs(scale - 1f) > 0.001f;
            bool colour = chroma > 0.001f || vig > 0.001f || Mathf.Abs(gain - 1f) > 0.01f;

            if (!warp && !colour)
            {
                Graphics.Blit(src, dst);
                return;
            }

            var lens = new DistortParams(amt, scale);

            // Without the additive shader only the lens warp is drawn.
            if (addMat == null)
            {
                DrawCopyWarp(src, dst, lens);
                return;
            }

            // The colour passes read a copy of the source, so dst is never read while it is drawn.
            var baseCopy = RenderTexture.GetTemporary(src.width, src.height, 0, NoAlphaFormat());
            Graphics.Blit(src, baseCopy);

            RenderTexture.active = dst;
            GL.Clear(false, true, Color.black);          // additive adds onto whatever dst holds
            addMat.mainTexture = baseCopy;
            // Example: gain 2.5 gives 3 layers of tint 0.833, and gain 1 gives ceil(0.999) = 1
            // layer. Gain 0.6 gives one layer of tint 0.6, which darkens. No layer's tint ever
            // exceeds 1.
            int layers = Mathf.Max(1, Mathf.CeilToInt(gain - 0.001f));
            float tint = gain / layers;
            float chromaAmount = chroma * 0.05f;
            GL.PushMatrix();
            GL.LoadOrtho();

            for (int i = 0; i < layers; ++i)             // gains above 1 are drawn as several additive layers
            {
                if (chroma > 0.001f)
                {
                    // Red is unshifted, and green moves half as far as blue. With no shift the
                    // three tinted copies add up to the full image.
                    DrawGrid(new Color(tint, 0f, 0f, 1f), 0f, chromaAmount, lens, vig);   // red copy
                    DrawGrid(new Color(0f, tint, 0f, 1f), 0.5f, chromaAmount, lens, vig); // green copy
                    DrawGrid(new Color(0f, 0f, tint, 1f), 1f, chromaAmount, lens, vig);   // blue copy
                }
                else
                {
                    DrawGrid(new Color(tint, tint, tint, 1f), 0f, 0f, lens, vig);
                }
            }

            GL.PopMatrix();
            RenderTexture.ReleaseTemporary(baseCopy);
        }

        // R11G11B10 float where the GPU supports it as a render target, RGB565 otherwise.
        static RenderTextureFormat NoAlphaFormat()
        {
            return SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                ? RenderTextureFormat.RGB111110Float
                : RenderTextureFormat.RGB565;
        }

        // One full pass: every quad of the grid, drawn with the vignette baked into its vertex colours.
        void DrawGrid(Color color, float chromaT, float chromaAmount, DistortParams lens, float vignette)
        {
            addMat.SetPass(0);
            GL.Begin(GL.QUADS);
            for (int y = 0; y < GridY; ++y)
            {
                for (int x = 0; x < GridX; ++x)
                {
                    Vertex(x, y, color, chromaT, chromaAmount, lens, vignette);
                    Vertex(x, y + 1, color, chromaT, chromaAmount, lens, vignette);
                    Vertex(x + 1, y + 1, color, chromaT, chromaAmount, lens, vignette);
                    Vertex(x + 1, y, color, chromaT, chromaAmount, lens, vignette);
                }
            }
            GL.End();
        }

        // One grid corner: the source point is pushed along its offset from the centre for the
        // chromatic shift, then mapped through the lens; the vignette darkens the vertex colour.
        static void Vertex(int gx, int gy, Color color, float chromaT, float chromaAmount,
                           DistortParams lens, float vignette)
        {
            var grid = new Vector2(gx / (float)GridX, gy / (float)GridY);
            var src = grid;
            if (chromaAmount > 0f && chromaT > 0f)
            {
                var dir = 2f * grid - Vector2.one;
                // The shift grows with the cube of the distance from the centre. Example:
                // Chromatic 1 at full weight gives chromaAmount 0.05, and for the blue copy the
                // corner (1,1) has |dir|^2 = 2 and samples (0.9, 0.9). The centre never moves.
                src = grid - dir * Vector2.Dot(dir, dir) * chromaAmount * chromaT;
            }
            src = lens.Distort(src);
            float v = VignetteFactor(grid, vignette);
            GL.Color(new Color(color.r * v, color.g * v, color.b * v, 1f));
            GL.TexCoord2(src.x, src.y);
            GL.Vertex3(grid.x, grid.y, 0f);
        }

        /// <summary>Centre-out falloff: 1 in the middle, darker towards the edges as the intensity
        /// grows.</summary>
        static float VignetteFactor(Vector2 uv, float intensity)
        {
            if (intensity <= 0f)
            {
                return 1f;
            }
            // Example: intensity 0.5 scales the offsets by 1.5. A mid-edge point at offset 0.5
            // gets (1 - 0.5625)^3 ≈ 0.084, and the corners (dot 1.125) are already black.
            var w = new Vector2(Mathf.Abs(uv.x - 0.5f), Mathf.Abs(uv.y - 0.5f)) * (intensity * 3f);
            w.x = Mathf.Clamp01(w.x);
            w.y = Mathf.Clamp01(w.y);
            return Mathf.Pow(Mathf.Clamp01(1f - Vector2.Dot(w, w)), 3f);
        }

        /// <summary>
        /// Fallback without the additive shader: the lens warp alone, as one warped copy of the
        /// source.
        /// </summary>
        void DrawCopyWarp(RenderTexture src, RenderTexture dst, DistortParams lens)
        {
            if (copyMat == null)
            {
                Graphics.Blit(src, dst);
                return;
            }
            RenderTexture.active = dst;
            copyMat.mainTexture = src;
            GL.PushMatrix();
            GL.LoadOrtho();
            copyMat.SetPass(0);
            GL.Begin(GL.QUADS);
            for (int y = 0; y < GridY; ++y)
            {
                for (int x = 0; x < GridX; ++x)
                {
                    CopyVertex(x, y, lens);
                    CopyVertex(x, y + 1, lens);
                    CopyVertex(x + 1, y + 1, lens);
                    CopyVertex(x + 1, y, lens);
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        // One corner of the warp alone.
        static void CopyVertex(int gx, int gy, DistortParams lens)
        {
            var grid = new Vector2(gx / (float)GridX, gy / (float)GridY);
            var src = lens.Distort(grid);
            GL.TexCoord2(src.x, src.y);
            GL.Vertex3(grid.x, grid.y, 0f);
        }

        // ---------------- film grain ----------------

        /// <summary>
        /// Film grain over the finished image: one of the noise textures, chosen by frame count, tiled
        /// over the screen at a random offset and alpha-blended on top.
        /// </summary>
        void DrawGrain(RenderTexture dst)
        {
            float amount = Grain * Weight;
            if (amount <= 0.001f || alphaMat == null)
            {
                return;
            }
            EnsureGrain();
            alphaMat.mainTexture = grainTex[Time.frameCount % GrainFrames];
            // GrainSize scales the noise texels on screen; larger = coarser.
            float gs = Mathf.Max(GrainSize, 0.3f);
            // Example: 1920 pixels wide at GrainSize 1 gives u = 15 repeats with one noise texel
            // per pixel. GrainSize 2 gives 7.5 repeats with two pixels per texel.
            float u = dst.width / (GrainTexSize * gs);
            float v = dst.height / (GrainTexSize * gs);
            // Random offset each frame.
            float ox = UnityEngine.Random.value;
            float oy = UnityEngine.Random.value;
            RenderTexture.active = dst;
            GL.PushMatrix();
            GL.LoadOrtho();
            alphaMat.SetPass(0);
            GL.Begin(GL.QUADS);
            // Grain 1 at full weight gives alpha 0.35.
            GL.Color(new Color(1f, 1f, 1f, Mathf.Clamp01(amount * 0.35f)));
            GL.TexCoord2(ox, oy);
            GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(ox, oy + v);
            GL.Vertex3(0f, 1f, 0f);
            GL.TexCoord2(ox + u, oy + v);
            GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(ox + u, oy);
            GL.Vertex3(1f, 0f, 0f);
            GL.End();
            GL.PopMatrix();
        }

        static void EnsureGrain()
        {
            if (grainTex != null)
            {
                return;
            }
            grainTex = new Texture2D[GrainFrames];
            // A fixed seed gives the same noise textures every run.
            var rng = new System.Random(5391181);
            var px = new Color32[GrainTexSize * GrainTexSize];
            for (int f = 0; f < GrainFrames; ++f)
            {
                // Average of three uniforms: grey noise centred on mid grey.
                for (int i = 0; i < px.Length; ++i)
                {
                    // The sum is at most 765, so the third fits a byte. Averaging three draws
                    // makes values near 128 likelier than the extremes.
                    byte b = (byte)((rng.Next(256) + rng.Next(256) + rng.Next(256)) / 3);
                    px[i] = new Color32(b, b, b, 255);
                }
                var tex = new Texture2D(GrainTexSize, GrainTexSize, TextureFormat.RGBA32, false);
                // Repeat is needed because the UVs run from the random offset to the offset plus
                // the repeat count.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;   // softens grain blocks
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.SetPixels32(px);
                // No mipmaps are built and the CPU copy is dropped, so the texture can no longer
                // be read from script.
                tex.Apply(false, true);
                grainTex[f] = tex;
            }
        }
    }
}
