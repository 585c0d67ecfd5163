using System.Runtime.CompilerServices;

namespace DataRecoveryPro.Core.Repair;

/// <summary>A decoded picture as floating point planes per component, plus smooth resampling.</summary>
internal sealed class YccPicture(int width, int height, float[][] planes)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public float[][] Planes { get; } = planes;

    /// <summary>Bilinear sample at a position in full resolution pixels of the luma grid.</summary>
    public float Sample(int plane, double x, double y)
    {
        // Positions outside the picture are clamped to the border pixels.
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);

        // x0 is held one short of the last column so that x1 is a real neighbour; a picture one
        // pixel wide falls back to x0 = x1 = 0.
        int x0 = Math.Min((int)x, Math.Max(Width - 2, 0)), y0 = Math.Min((int)y, Math.Max(Height - 2, 0));
        int x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
        float fx = (float)(x - x0), fy = (float)(y - y0);

        float[] p = Planes[plane];
        float top = p[y0 * Width + x0] * (1 - fx) + p[y0 * Width + x1] * fx;
        float bottom = p[y1 * Width + x0] * (1 - fx) + p[y1 * Width + x1] * fx;
        return top * (1 - fy) + bottom * fy;
    }

    /// <summary>
    /// Catmull–Rom sample at a position in full resolution pixels of the luma grid, clamped to 0–255.
    /// </summary>
    public float SampleCubic(int plane, double x, double y)
    {
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);

        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = (float)(x - x0), fy = (float)(y - y0);

        Span<float> wx = stackalloc float[4], wy = stackalloc float[4];
        CatmullRom(fx, wx);
        CatmullRom(fy, wy);

        float[] p = Planes[plane];
        float sum = 0;
        for (int j = 0; j < 4; j++)
        {
            // Taps past the edge repeat the border row or column.
            int row = Math.Clamp(y0 - 1 + j, 0, Height - 1) * Width;
            float part = 0;
            for (int i = 0; i < 4; i++) part += wx[i] * p[row + Math.Clamp(x0 - 1 + i, 0, Width - 1)];
            sum += wy[j] * part;
        }
        // Catmull–Rom weights can go negative, so overshoot near sharp edges is clamped.
        return Math.Clamp(sum, 0f, 255f);
    }

    /// <summary>
    /// Decodes a whole baseline JPEG into one plane per component, each at the full resolution of
    /// the luma grid (subsampled components are spread over the pixels they cover); null when the
    /// bytes are not a baseline JPEG or its data stops describing blocks.
    /// </summary>
    public static YccPicture? Decode(byte[] data)
    {
        if (JpegFrame.Parse(data) is not { } frame)
            return null;

        var components = frame.Components;
        int maxH = components.Max(c => c.H), maxV = components.Max(c => c.V);
        int width = frame.Width, height = frame.Height;
        var planes = new float[components.Length][];
        for (int c = 0; c < planes.Length; c++)
            planes[c] = new float[width * height];

        var bits = new JpegBitReader(data, frame.ScanStart, data.Length);
        var dc = new int[components.Length];
        Span<short> block = stackalloc short[64];
        Span<float> pixels = stackalloc float[64];
        for (int mcu = 0; mcu < frame.McuCount; mcu++)
        {
            int mcuX = mcu % frame.McusWide * 8 * maxH, mcuY = mcu / frame.McusWide * 8 * maxV;
            for (int c = 0; c < components.Length; c++)
            {
                var component = components[c];
                // How many full-resolution pixels one of this component's samples covers.
                int sx = maxH / component.H, sy = maxV / component.V;
                for (int by = 0; by < component.V; by++)
                {
                    for (int bx = 0; bx < component.H; bx++)
                    {
                        if (!JpegBlocks.Read(bits, component, ref dc[c], block))
                            return null;
                        JpegBlocks.Pixels(block, component.Quant, pixels);
                        for (int y = 0; y < 8 * sy; y++)
                        {
                            int py = mcuY + (by * 8) * sy + y;
                            if (py >= height) break;
                            for (int x = 0; x < 8 * sx; x++)
                            {
                                int px = mcuX + (bx * 8) * sx + x;
                                if (px >= width) break;
                                planes[c][py * width + px] = pixels[(y / sy) * 8 + x / sx];
                            }
                        }
                    }
                }
            }
        }

        return new YccPicture(width, height, planes);
    }

    internal static void CatmullRom(float t, Span<float> w)
    {
        float t2 = t * t, t3 = t2 * t;
        // The four weights always add up to 1; at t = 0 they are 0, 1, 0, 0.
        w[0] = (-t3 + 2 * t2 - t) / 2;
        w[1] = (3 * t3 - 5 * t2 + 2) / 2;
        w[2] = (-3 * t3 + 4 * t2 + t) / 2;
        w[3] = (t3 - t2) / 2;
    }
}
