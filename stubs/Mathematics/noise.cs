// Stand-in for Unity.Mathematics.noise (Unity is not available here): classic gradient (Perlin)
// noise in two dimensions, about -1 to 1, 0 at whole-number points.
using System;

namespace Unity.Mathematics
{
    public static class noise
    {
        public static float cnoise(float2 p)
        {
            float x0 = MathF.Floor(p.x), y0 = MathF.Floor(p.y);
            float fx = p.x - x0, fy = p.y - y0;
            int ix = (int)x0, iy = (int)y0;
            float n00 = Corner(ix, iy, fx, fy);
            float n10 = Corner(ix + 1, iy, fx - 1f, fy);
            float n01 = Corner(ix, iy + 1, fx, fy - 1f);
            float n11 = Corner(ix + 1, iy + 1, fx - 1f, fy - 1f);
            float u = Fade(fx), v = Fade(fy);
            float nx0 = n00 + u * (n10 - n00);
            float nx1 = n01 + u * (n11 - n01);
            return 1.41f * (nx0 + v * (nx1 - nx0));
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        /// <summary>The dot product of the lattice point's pseudo-random unit gradient with the offset.</summary>
        static float Corner(int ix, int iy, float dx, float dy)
        {
            uint h = (uint)ix * 0x8da6b343u ^ (uint)iy * 0xd8163841u;
            h ^= h >> 15;
            h *= 0x2c1b3c6du;
            h ^= h >> 12;
            float angle = (h & 0xffff) / 65536f * 2f * MathF.PI;
            return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
        }
    }
}
