/*
 * Builds a closed, egg-like hood mesh as flat arrays. Seven profile rings of twenty vertices each
 * are swept around the vertical axis, and one bottom vertex and one tip vertex close the two ends.
 * Positions hold three floats per vertex, texcoords two, and triangles three indices per face.
 */
using System;
using System.Collections.Generic;

namespace JallaFen
{
    internal static class TrophyHoodShape
    {
        internal const int Sides = 20;

        /// <summary>
        /// Each row is one ring, listed from bottom to top: height, radius along x, radius along z,
        /// and a shift along z.
        /// </summary>
        private static readonly float[,] Rings =
        {
            {-0.145f, 0.055f, 0.073f, 0.005f},
            {-0.125f, 0.081f, 0.108f, 0.010f},
            {-0.085f, 0.102f, 0.132f, 0.012f},
            {-0.025f, 0.108f, 0.140f, 0.008f},
            { 0.045f, 0.108f, 0.134f, 0.000f},
            { 0.105f, 0.095f, 0.116f,-0.006f},
            { 0.145f, 0.061f, 0.070f,-0.010f},
        };

        internal static void Build(out float[] positions, out int[] triangles, out float[] texcoords)
        {
            int rings = Rings.GetLength(0);
            // The two extra slots are the caps, so there are 7 × 20 + 2 = 142 vertices, with the
            // bottom vertex at 140 and the tip at 141.
            int vertexCount = rings * Sides + 2;
            positions = new float[vertexCount * 3];
            texcoords = new float[vertexCount * 2];
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < Sides; j++)
                {
                    int vertex = i * Sides + j;
                    double angle = j * Math.PI * 2.0 / Sides;
                    positions[vertex * 3] = Rings[i, 1] * (float)Math.Cos(angle);
                    positions[vertex * 3 + 1] = Rings[i, 0];
                    positions[vertex * 3 + 2] = Rings[i, 3] + Rings[i, 2] * (float)Math.Sin(angle);
                    texcoords[vertex * 2] = j / (float)Sides;
                    // Maps height onto v, starting at 0 for the bottom ring (-0.145). The top ring
                    // gives 0.29 / 0.305 ≈ 0.95, and the tip at 0.16 reaches exactly 1.
                    texcoords[vertex * 2 + 1] = (Rings[i, 0] + 0.145f) / 0.305f;
                }
            int bottom = vertexCount - 2;
            int tip = vertexCount - 1;
            // The x coordinates of both caps, and the bottom's v, keep the array default of zero.
            positions[bottom * 3 + 1] = Rings[0, 0];
            positions[bottom * 3 + 2] = 0.005f;
            positions[tip * 3 + 1] = Rings[6, 0] + 0.015f;
            positions[tip * 3 + 2] = -0.010f;
            texcoords[bottom * 2] = texcoords[tip * 2] = 0.5f;
            texcoords[tip * 2 + 1] = 1f;
            var indices = new List<int>();
            // Each column adds one bottom-fan triangle, two triangles for each of the six gaps
            // between rings, and one tip-fan triangle, which gives 20 × 14 = 280 triangles. next
            // wraps 19 back to 0 to close the seam.
            for (int j = 0; j < Sides; j++)
            {
                int next = (j + 1) % Sides;
                indices.Add(bottom); indices.Add(j); indices.Add(next);
                for (int i = 0; i < rings - 1; i++)
                {
                    int a = i * Sides + j, b = i * Sides + next;
                    int c = a + Sides, d = b + Sides;
                    indices.Add(a); indices.Add(c); indices.Add(d);
                    indices.Add(a); indices.Add(d); indices.Add(b);
                }
                indices.Add(tip); indices.Add((rings - 1) * Sides + next); indices.Add((rings - 1) * Sides + j);
            }
            triangles = indices.ToArray();
        }
    }
}
