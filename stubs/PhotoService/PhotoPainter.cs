// Stand-in for the photo service the game's picture frames download from, written for this project: the pictures it draws.
using System;
using System.Globalization;
using System.IO;
using StbImageWriteSharp;

namespace PhotoService
{
    /// <summary>
    /// Draws a picture from a seed, an integer: a gradient, a few soft colour bands and a few shapes, all
    /// picked by a System.Random seeded with it. The same seed always gives the same picture (placed relative to
    /// the size, so one seed looks alike at every size); different seeds give clearly different ones.
    /// </summary>
    public static class PhotoPainter
    {
        /// <summary>The largest width or height the service draws, as the real one.</summary>
        public const int MaxSize = 5000;

        private const int JpegQuality = 90;

        /// <summary>The picture as JPEG bytes; the seed is an integer, width and height 1..MaxSize.</summary>
        public static byte[] MakeJpeg(string seed, int width, int height)
        {
            byte[] rgb = Paint(int.Parse(seed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), width, height);
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(rgb, width, height, ColorComponents.RedGreenBlue, stream, JpegQuality);
                return stream.ToArray();
            }
        }

        /// <summary>The picture's texels: 3 bytes (red, green, blue) each, rows from the top.</summary>
        private static byte[] Paint(int seed, int width, int height)
        {
            var random = new Random(seed);
            // Random drops the seed's sign, so a negative seed starts one draw further on and gives its own picture.
            if (seed < 0) random.Next();
            var rgb = new byte[width * height * 3];
            PaintBackground(random, rgb, width, height);
            int shapes = 3 + random.Next(5);
            for (int i = 0; i < shapes; i++) PaintShape(random, rgb, width, height);
            return rgb;
        }

        /// <summary>A gradient along a random direction, crossed by two to four soft translucent bands.</summary>
        private static void PaintBackground(Random random, byte[] rgb, int width, int height)
        {
            double[] from = RandomColour(random);
            double[] to = RandomColour(random);
            double angle = random.NextDouble() * Math.PI * 2;
            double gx = Math.Cos(angle);
            double gy = Math.Sin(angle);

            int bandCount = 2 + random.Next(3);
            var bands = new Band[bandCount];
            for (int i = 0; i < bandCount; i++)
            {
                double a = random.NextDouble() * Math.PI;
                bands[i] = new Band
                {
                    Dx = Math.Cos(a),
                    Dy = Math.Sin(a),
                    Offset = random.NextDouble() - 0.5,
                    HalfWidth = 0.03 + random.NextDouble() * 0.12,
                    Colour = RandomColour(random),
                    Alpha = 0.35 + random.NextDouble() * 0.3,
                };
            }

            // About one and a half pixels of soft edge, in the 0..1 units the bands are placed in.
            double edge = 1.5 / Math.Min(width, height);
            var c = new double[3];
            for (int y = 0; y < height; y++)
            {
                double v = (y + 0.5) / height - 0.5;
                for (int x = 0; x < width; x++)
                {
                    double u = (x + 0.5) / width - 0.5;
                    // The projection onto a unit direction of the centred square spans at most ±0.71.
                    double t = Math.Clamp((u * gx + v * gy) / 1.42 + 0.5, 0, 1);
                    for (int k = 0; k < 3; k++) c[k] = from[k] + (to[k] - from[k]) * t;

                    foreach (Band band in bands)
                    {
                        double distance = Math.Abs(u * band.Dx + v * band.Dy - band.Offset);
                        double cover = Math.Clamp((band.HalfWidth - distance) / edge + 0.5, 0, 1) * band.Alpha;
                        if (cover <= 0) continue;
                        for (int k = 0; k < 3; k++) c[k] += (band.Colour[k] - c[k]) * cover;
                    }

                    int i = (y * width + x) * 3;
                    for (int k = 0; k < 3; k++) rgb[i + k] = ToByte(c[k]);
                }
            }
        }

        /// <summary>A disc, a ring or a rectangle, mostly opaque, with anti-aliased edges.</summary>
        private static void PaintShape(Random random, byte[] rgb, int width, int height)
        {
            int kind = random.Next(3);
            double cx = (0.1 + random.NextDouble() * 0.8) * width;
            double cy = (0.1 + random.NextDouble() * 0.8) * height;
            double size = (0.06 + random.NextDouble() * 0.22) * Math.Min(width, height);
            double aspect = 0.5 + random.NextDouble() * 1.5;
            double[] colour = RandomColour(random);
            double alpha = 0.7 + random.NextDouble() * 0.25;

            double halfX = kind == 2 ? size * aspect : size;
            double halfY = size;
            int x0 = Math.Max(0, (int)Math.Floor(cx - halfX - 1));
            int x1 = Math.Min(width - 1, (int)Math.Ceiling(cx + halfX + 1));
            int y0 = Math.Max(0, (int)Math.Floor(cy - halfY - 1));
            int y1 = Math.Min(height - 1, (int)Math.Ceiling(cy + halfY + 1));
            for (int y = y0; y <= y1; y++)
            {
                double py = y + 0.5 - cy;
                for (int x = x0; x <= x1; x++)
                {
                    double px = x + 0.5 - cx;
                    // Signed distance to the outline in pixels: negative inside.
                    double distance;
                    switch (kind)
                    {
                        case 0:
                            distance = Math.Sqrt(px * px + py * py) - size;
                            break;
                        case 1:
                            distance = Math.Abs(Math.Sqrt(px * px + py * py) - size * 0.75) - size * 0.25;
                            break;
                        default:
                            distance = Math.Max(Math.Abs(px) - halfX, Math.Abs(py) - halfY);
                            break;
                    }

                    double cover = Math.Clamp(0.5 - distance, 0, 1) * alpha;
                    if (cover <= 0) continue;
                    int i = (y * width + x) * 3;
                    for (int k = 0; k < 3; k++)
                    {
                        double old = rgb[i + k] / 255.0;
                        rgb[i + k] = ToByte(old + (colour[k] - old) * cover);
                    }
                }
            }
        }

        /// <summary>A colour of random hue, fairly saturated, neither black nor white; channels 0..1.</summary>
        private static double[] RandomColour(Random random)
        {
            double hue = random.NextDouble() * 6;
            double saturation = 0.4 + random.NextDouble() * 0.5;
            double value = 0.3 + random.NextDouble() * 0.65;
            double chroma = value * saturation;
            double second = chroma * (1 - Math.Abs(hue % 2 - 1));
            double r, g, b;
            switch ((int)hue)
            {
                case 0: r = chroma; g = second; b = 0; break;
                case 1: r = second; g = chroma; b = 0; break;
                case 2: r = 0; g = chroma; b = second; break;
                case 3: r = 0; g = second; b = chroma; break;
                case 4: r = second; g = 0; b = chroma; break;
                default: r = chroma; g = 0; b = second; break;
            }

            double m = value - chroma;
            return new[] { r + m, g + m, b + m };
        }

        private static byte ToByte(double channel) => (byte)Math.Clamp((int)Math.Round(channel * 255), 0, 255);

        private struct Band
        {
            public double Dx;
            public double Dy;
            public double Offset;
            public double HalfWidth;
            public double[] Colour;
            public double Alpha;
        }
    }
}
