/*
 * Decides how an item or monster is posed for a 64x64 icon and crops the rendered image into that
 * square. Layout picks an IconLayout from a gear kind or a look. Angle and Axes turn that layout
 * and a bounding box into the right and up directions for the view. Fit takes the rendered RGBA
 * floats, finds the visible pixels and resamples them into the icon buffer.
 */
using System;
using UnityEngine;

namespace JallaFen
{
    internal static class IconFraming
    {
        internal const int Size = 64;
        internal const int Margin = 2;
        private const float Diagonal = 0.70710677f; // 1 / sqrt(2)

        // The fraction of an upright crop's height that is kept in the icon.
        internal const float StaffShown = 0.4f;

        internal const float HelmetAzimuth = 50f;
        internal const float HelmetElevation = 12f;

        /// <summary>
        /// Both staff kinds share the upright pose, and any kind not listed falls back to Diagonal.
        /// </summary>
        internal static IconLayout Layout(GearKind kind)
        {
            switch (kind)
            {
                case GearKind.Knife: return IconLayout.Knife;
                case GearKind.Atgeir: return IconLayout.Atgeir;
                case GearKind.Sledge: return IconLayout.Sledge;
                case GearKind.Pickaxe: return IconLayout.Pickaxe;
                case GearKind.Bow: return IconLayout.Bow;
                case GearKind.ElementalStaff:
                case GearKind.BloodStaff:
                    return IconLayout.Upright;
                case GearKind.Helmet: return IconLayout.Helmet;
                default: return IconLayout.Diagonal;
            }
        }

        internal static IconLayout Layout(MobLook look)
        {
            // A helmet look takes precedence over its families. Otherwise only the first family
            // decides, and a look with no families is Diagonal.
            if (look.Helmet) return IconLayout.Helmet;
            if (look.Families.Length > 0)
                return Layout(look.Families[0]);
            return IconLayout.Diagonal;
        }

        internal static IconLayout Layout(MobLook look, GearKind kind)
        {
            // The gear kind overrides the look only when the look actually dresses that kind and
            // is not a helmet.
            return look.Helmet || kind == GearKind.Unsupported || !look.Dresses(kind) ? Layout(look) : Layout(kind);
        }

        /// <summary>
        /// Rotation in degrees that Axes applies to the front and up axes. Bow and Helmet fall
        /// through to 45, but Axes handles both of them before calling this.
        /// </summary>
        internal static float Angle(IconLayout layout)
        {
            switch (layout)
            {
                case IconLayout.Knife: return 60f;
                case IconLayout.Atgeir: return 30f;
                case IconLayout.Sledge: return 80f;
                case IconLayout.Pickaxe: return 75f;
                case IconLayout.Upright: return 90f;
                default: return 45f;
            }
        }

        internal static float Shown(IconLayout layout)
        {
            return layout == IconLayout.Upright ? StaffShown : 1f;
        }

        internal static void Axes(Vector3 min, Vector3 max, IconLayout layout, out Vector3 right, out Vector3 up)
        {
            if (layout == IconLayout.Helmet) { HelmetAxes(out right, out up); return; }
            float[] low = { min.x, min.y, min.z };
            float[] high = { max.x, max.y, max.z };
            int front = 2;
            // The longest extent becomes the front axis. Because the comparisons are strict, ties
            // go to z first, then y.
            for (int axis = 1; axis >= 0; axis--) if (high[axis] - low[axis] > high[front] - low[front]) front = axis;
            int flat = front == 0 ? 1 : 0;
            int tall = front == 2 ? 1 : 2;
            // Of the two remaining axes, the longer one becomes up, and a tie goes to flat.
            int upIndex = high[tall] - low[tall] > high[flat] - low[flat] ? tall : flat;
            // The front axis points toward the side the box reaches further from the origin, and
            // is always +z when z is longest. The up axis points toward the side the box's centre
            // lies on.
            Vector3 faceAxis = Axis(front, front == 2 || high[front] >= -low[front] ? 1 : -1);
            Vector3 upAxis = Axis(upIndex, high[upIndex] + low[upIndex] >= 0 ? 1 : -1);
            if (layout == IconLayout.Bow)
            {
                // For bows, both screen axes lie at 45 degrees between front and up.
                right = (faceAxis - upAxis) * Diagonal; up = (faceAxis + upAxis) * Diagonal;
                return;
            }
            double radians = Angle(layout) * Math.PI / 180.0;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            if (Math.Abs(cos) < 1e-06f) cos = 0f; // 90 deg comes out of cos(pi/2) as 6e-17 and slants everything it should not
            // Rotates the front and up pair by the layout's angle. At 90 degrees cos is 0, so
            // right becomes the up axis and up becomes the front axis, which stands the item
            // upright.
            right = faceAxis * cos + upAxis * sin;
            up = faceAxis * sin - upAxis * cos;
        }

        internal static void HelmetAxes(out Vector3 right, out Vector3 up)
        {
            double azimuth = HelmetAzimuth * Math.PI / 180.0, elevation = HelmetElevation * Math.PI / 180.0;
            // r is a unit vector built from the helmet azimuth and elevation; its length is 1
            // because sin²a·cos²e + sin²e + cos²a·cos²e = 1.
            float rx = (float)(Math.Sin(azimuth) * Math.Cos(elevation)), ry = (float)-Math.Sin(elevation), rz = (float)(-Math.Cos(azimuth) * Math.Cos(elevation));
            // Subtracts from world up (0,1,0) its projection on r, which leaves a vector
            // perpendicular to r before it is normalised.
            float ux = -ry * rx, uy = 1f - ry * ry, uz = -ry * rz;
            float nrm = (float)Math.Sqrt(ux * ux + uy * uy + uz * uz);
            ux /= nrm; uy /= nrm; uz /= nrm;
            up = new Vector3(ux, uy, uz);
            // Computes the cross product up × r. Both vectors are unit length and perpendicular,
            // so right needs no normalising.
            right = new Vector3(uy * rz - uz * ry, uz * rx - ux * rz, ux * ry - uy * rx);
        }

        private static Vector3 Axis(int index, float sign)
        {
            return index == 1 ? new Vector3(0f, sign, 0f) : index == 0 ? new Vector3(sign, 0f, 0f) : new Vector3(0f, 0f, sign);
        }

        // Crops the visible part of the source and resamples it by area into a Size x Size RGBA icon.
        internal static float[] Fit(float[] source, int width, int height, float threshold = 0.02f, float shown = 1f)
        {
            return Fit(source, width, height, new float[Size * Size * 4], threshold, shown);
        }

        internal static float[] Fit(float[] source, int width, int height, float[] result, float threshold = 0.02f, float shown = 1f)
        {
            if (result == null || result.Length != Size * Size * 4)
                throw new ArgumentException("The icon buffer must hold " + Size + "x" + Size + " RGBA values.", "result");
            Array.Clear(result, 0, result.Length);
            // The box starts inverted so that the first visible pixel sets all four bounds.
            int left = width, bottom = height, right = -1, top = -1;
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                    if (source[(y * width + x) * 4 + 3] > threshold)
                    { if (x < left) left = x; if (x > right) right = x; if (y < bottom) bottom = y; if (y > top) top = y; }
            // With no pixel above threshold, the icon stays fully transparent.
            if (right < 0) return result;
            float size, x0, y0;
            if (shown < 1f)
            {
                // Only the top `shown` part of the crop is kept.
                bottom = Math.Max(bottom, top + 1 - (int)Math.Ceiling((top - bottom + 1) * Math.Max(0.05f, shown)));

                // The kept width must fit in 60 icon pixels and the kept height in 62. The
                // window's high edge sits 2 icon pixels past the top row, so when the height
                // decides the size, the window starts exactly at the raised bottom. When the width
                // decides, the window reaches below bottom and shows those source rows as well.
                size = Math.Max((right - left + 1) * Size / 60f, (top - bottom + 1) * Size / 62f);
                y0 = top + 1 + 2 * size / Size - size;
                x0 = (left + right + 1) * 0.5f - size * 0.5f;
            }
            else
            {
                // The window is a square whose side is the longer crop side scaled by 64/60,
                // centred on the crop, so the crop spans 60 pixels with 2 empty on each side. For
                // example, a 120x60 crop gives size 128 and cell 2.
                size = Math.Max(right - left + 1, top - bottom + 1) * Size / 60f;
                x0 = (left + right + 1) * 0.5f - size * 0.5f;
                y0 = (bottom + top + 1) * 0.5f - size * 0.5f;
            }
            float cell = size / Size;
            for (int oy = 0; oy < Size; ++oy)
                for (int ox = 0; ox < Size; ++ox)
                {
                    float sx0 = x0 + ox * cell, sx1 = sx0 + cell, sy0 = y0 + oy * cell, sy1 = sy0 + cell;
                    float red = 0, green = 0, blue = 0, alpha = 0;
                    // Each icon pixel covers cell×cell source units. Every source pixel inside the
                    // image that overlaps it contributes, weighted by its overlap area; with cell
                    // 2 and an aligned window, each icon pixel averages four whole source pixels.
                    for (int sy = Math.Max(0, (int)Math.Floor(sy0)); sy < Math.Min(height, (int)Math.Ceiling(sy1)); ++sy)
                    {
                        float wy = Math.Min(sy1, sy + 1f) - Math.Max(sy0, sy);
                        for (int sx = Math.Max(0, (int)Math.Floor(sx0)); sx < Math.Min(width, (int)Math.Ceiling(sx1)); ++sx)
                        {
                            float weight = wy * (Math.Min(sx1, sx + 1f) - Math.Max(sx0, sx));
                            int index = (sy * width + sx) * 4;
                            red += source[index] * weight; green += source[index + 1] * weight; blue += source[index + 2] * weight; alpha += source[index + 3] * weight;
                        }
                    }
                    // Dividing by the full cell area, not by the summed weight, makes the parts of
                    // the window outside the image count as transparent black.
                    float area = cell * cell; int pixel = (oy * Size + ox) * 4;
                    result[pixel] = red / area; result[pixel + 1] = green / area; result[pixel + 2] = blue / area;
                    // Alpha is capped at 1, but the colour channels are not clamped.
                    result[pixel + 3] = Math.Min(1f, alpha / area);
                }
            return result;
        }
    }
}
