/*
 * Finds the smallest zoom at which a radial lens distortion maps every screen edge point back
 * inside the source image. RequiredScale steps the scale up from 1 in 0.01 increments until
 * FitsOnScreen passes, and returns 4 if none does. FitsOnScreen samples 49 points on each of the
 * four edges and checks each with EdgeOk, which uses a tangent mapping for barrel (positive)
 * intensity and an arctangent mapping for pincushion (negative) intensity.
 */
using UnityEngine;

namespace RealCam
{
    public static class LensMath
    {
        const int EdgeSamples = 48;
        const float ScaleStep = 0.01f;
        const float ScaleMax = 4f;
        const float MaxPoleAngle = 1.45f;
        const float Tolerance = 0.002f;

        public static float RequiredScale(float intensity)
        {
            if (Mathf.Approximately(intensity, 0f))
                return 1f;

            // Up to 300 steps, each testing 196 edge points.
            for (float s = 1f; s < ScaleMax; s += ScaleStep)
                if (FitsOnScreen(intensity, s))
                    return s;

            return ScaleMax;
        }

        static bool FitsOnScreen(float intensity, float scale)
        {
            // The distortion angle is 1.6 degrees per unit of intensity, never below 1.6 and
            // capped at 160. Intensity 50 gives 80 degrees, about 1.396 rad.
            float amount = 1.6f * Mathf.Max(Mathf.Abs(intensity), 1f);
            float theta = Mathf.Deg2Rad * Mathf.Min(160f, amount);
            // Sigma normalises the mapping so a point at radius 0.5 keeps its place: barrel ratio
            // is tan(theta/2) / (0.5 × 2tan(theta/2)) = 1.
            float sigma = 2f * Mathf.Tan(theta * 0.5f);
            bool barrel = intensity >= 0f;
            // Sampling at 1/scale pulls edge points toward the centre, which is how a larger scale
            // zooms in.
            float k = 1f / scale;

            for (int i = 0; i <= EdgeSamples; i++)
            {
                float t = i / (float)EdgeSamples;
                if (!EdgeOk(new Vector2(t, 0f), k, theta, sigma, barrel)) return false;
                if (!EdgeOk(new Vector2(t, 1f), k, theta, sigma, barrel)) return false;
                if (!EdgeOk(new Vector2(0f, t), k, theta, sigma, barrel)) return false;
                if (!EdgeOk(new Vector2(1f, t), k, theta, sigma, barrel)) return false;
            }
            return true;
        }

        static bool EdgeOk(Vector2 uv, float k, float theta, float sigma, bool barrel)
        {
            Vector2 centre = new Vector2(0.5f, 0.5f);
            Vector2 coord = (uv - centre) * k + centre;
            Vector2 offset = coord - centre;
            float r = offset.magnitude;
            if (r < 1e-6f)
                return true;

            float ratio;
            if (barrel)
            {
                float angle = r * theta;
                // Angles at or past 1.45 rad, close to the tangent pole at π/2, count as not
                // fitting.
                if (angle >= MaxPoleAngle)
                    return false;
                ratio = Mathf.Tan(angle) / (r * sigma);
            }
            else
            {
                ratio = 1f / r * (1f / theta) * Mathf.Atan(r * sigma);
            }

            Vector2 d = coord + offset * (ratio - 1f);
            // A margin of 0.002 in UV units is allowed past each edge.
            return d.x >= -Tolerance && d.x <= 1f + Tolerance
                && d.y >= -Tolerance && d.y <= 1f + Tolerance;
        }
    }
}
