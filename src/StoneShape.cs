/*
 * Builds the vertex positions, triangle indices and UV mapping of a stone mesh as plain tuples.
 * Vertices places a front apex, five rings with one vertex per Outline entry, and a back apex.
 * Triangles uses the same index layout to fan each apex onto its nearest ring and join
 * neighbouring rings with quads.
 */
using System;

namespace RevivalStone;

internal static class StoneShape
{
    // Outline radius per side in 256 px units.
    private static readonly int[] Outline =
    {
        86, 87, 91, 96, 98, 104, 114, 117, 110, 97, 92, 90, 87, 89, 91, 95,
        105, 113, 112, 110, 108, 106, 109, 111, 113, 117, 124, 135, 141, 132, 112, 96
    };

    /// <summary>
    /// Radius scales each ring and Depth gives its z, running from 0.93 to -0.93. Both arrays need
    /// the same length.
    /// </summary>
    private static readonly float[] Radius = { .65f, .92f, 1, .92f, .65f };
    private static readonly float[] Depth = { .93f, .6f, 0, -.6f, -.93f };
    private static int Sides => Outline.Length;

    internal static (float x, float y, float z)[] Vertices()
    {
        // The count is Sides × 5 + 2, which is 162 for 32 sides.
        var values = new (float x, float y, float z)[Sides * Radius.Length + 2];
        values[0] = (0, 0, 1);
        values[values.Length - 1] = (0, 0, -1);
        for (int side = 0; side < Sides; ++side)
        {
            double angle = Math.PI * 2 * side / Sides;
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            for (int ring = 0; ring < Radius.Length; ++ring)
            {
                // For example, side 0 of the middle ring gets a radius of 86/256 × 1 ≈ 0.336.
                float r = Outline[side] / 256f * Radius[ring];
                values[1 + ring * Sides + side] = (r * c, r * s, Depth[ring]);
            }
        }
        return values;
    }

    /// <summary>
    /// Back faces map into a small region around (0.75, 0.22). Front faces are offset around the
    /// texture centre.
    /// </summary>
    internal static (float u, float v) UV(float x, float y, bool back)
    {
        return back ? (.75f + .2f * x, .22f + .16f * y) : (.5f + x, .5f + y);
    }

    internal static int[] Triangles()
    {
        int back = 1 + Sides * Radius.Length;
        // Each side has one front apex triangle, four quads of two triangles and one back apex
        // triangle: ten triangles, or 30 indices, matching 5 × 6.
        int[] indices = new int[Sides * Radius.Length * 6];
        int i = 0;

        void Triangle(int a, int b, int c)
        {
            indices[i++] = a;
            indices[i++] = b;
            indices[i++] = c;
        }

        for (int side = 0; side < Sides; ++side)
        {
            // b wraps to the first side after the last, closing each ring.
            int a = 1 + side, b = 1 + (side + 1) % Sides;
            Triangle(0, a, b);
            for (int ring = 1; ring < Radius.Length; ++ring)
            {
                Triangle(a, a + Sides, b);
                Triangle(b, a + Sides, b + Sides);
                a += Sides; b += Sides;
            }
            // Uses the reverse vertex order of the front apex triangle.
            Triangle(back, b, a);
        }
        return indices;
    }
}
