/*
 * Upscales a decoded YCC thumbnail four times in each direction by running a small convolutional
 * network read once from an embedded resource, then steering the result back toward the thumbnail.
 * Load checks the resource's hash, tag, header and exact length, and builds the layer list that
 * Enhance hands to Run. Enhance converts the thumbnail to RGB, runs the network, converts back,
 * and blends with a bicubic upscale under a Cb/Cr mask built with Dilate and Blur. It then
 * repeatedly adds back bicubic-upsampled block residuals so each 4x4 block mean moves toward its
 * thumbnail pixel.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// Optional photo enhancer: a subpixel x4 convolutional network (4x4
/// outputs per input pixel) loaded from an embedded, hash-verified
/// resource. Inside a Cb/Cr box the network's output is damped toward
/// bicubic; the result is then projected back onto the thumbnail's own
/// 4x4 block means. Absent the resource the enhancer does nothing.
/// </summary>
internal static class PhotoEnhancer
{
    /// <summary>Network output scale: 4x4 sub-pixels per input pixel.</summary>
    public const int Scale = 4;

    /// <summary>
    /// Number of back-projection passes that Enhance runs on each plane after blending.
    /// </summary>
    private const int Projections = 6;

    private const string ResourceName = "DataRecoveryPro.Core.PhotoEnhance.bin";

    /// <summary>
    /// Expected SHA-256 of the resource as hex; it is compared case-insensitively with
    /// Convert.ToHexString of the resource bytes.
    /// </summary>
    private const string Sha256 = "e588db8469d377c550cb680ed4ea07f6f23881b8325a87c59f8cfc1f46b56e18";

    /// <summary>
    /// Load runs at most once, on the first read of Available or call to Enhance. A null result is
    /// cached too, so a missing or rejected resource leaves the enhancer off for the rest of the
    /// process.
    /// </summary>
    private static readonly Lazy<Layer[]?> Network = new(Load);

    /// <summary>True when a shipped network is present and verified.</summary>
    public static bool Available => Network.Value is not null;

    /// <summary>
    /// Weights are laid out as [Out][In][3][3] and Bias has one value per output channel. Slopes
    /// holds one negative-side multiplier per output channel and is null only for the final linear
    /// layer.
    /// </summary>
    private sealed record Layer(int In, int Out, float[] Weights, float[] Bias, float[]? Slopes);

    private static Layer[]? Load()
    {
        using var stream = typeof(PhotoEnhancer).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return null;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        // The hash gate runs before any parsing, so header fields are only read from bytes that
        // match the expected digest.
        if (Convert.ToHexString(SHA256.HashData(bytes)) is string hash
            && !hash.Equals(Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The first eight bytes must be this ASCII tag; the three little-endian int32 header
        // fields follow at offsets 8, 12 and 16.
        if (!"DREESR01"u8.SequenceEqual(bytes.AsSpan(0, 8)))
        {
            return null;
        }

        // feat is the channel count of every hidden layer and mid is the number of feat-to-feat
        // layers between the first and last layer.
        var feat = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8));
        var mid = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12));
        if (BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16)) is not Scale)
        {
            return null;
        }

        // The cursor is captured by Floats and advances four bytes per value, so weights, bias and
        // slopes must be read in exactly this order for each layer.
        var at = 20;
        float[] Floats(int n)
        {
            var v = new float[n];
            for (var i = 0; i < n; i++)
            {
                v[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(at));
                at += 4;
            }
            return v;
        }

        var layers = new List<Layer>();
        var input = 3;
        // This builds mid + 2 layers. With feat = 32 and mid = 4, the layers are 3→32, four of
        // 32→32, then 32→48, where 48 is 3 colours times 16 sub-pixels.
        for (var i = 0; i <= mid + 1; i++)
        {
            var output = i == mid + 1 ? 48 : feat;
            var weights = Floats(output * input * 9);
            var bias = Floats(output);
            var slopes = i == mid + 1 ? null : Floats(output);
            layers.Add(new Layer(input, output, weights, bias, slopes));
            input = output;
        }

        // The cursor must land exactly on the end of the data, so trailing bytes or header counts
        // that disagree with the payload reject the whole network.
        return at == bytes.Length ? [.. layers] : null;
    }

    /// <summary>
    /// Upscale a decoded YCC thumbnail by <see cref="Scale"/>: the network
    /// provides the detail, and the result is then repeatedly corrected so
    /// that its 4x4 block means agree with the thumbnail's own pixels.
    /// Returns null when no network is available or the picture has fewer
    /// than three planes.
    /// </summary>
    public static YccPicture? Enhance(YccPicture thumb, CancellationToken cancellation = default)
    {
        var network = Network.Value;
        // Later indexing assumes each of the first three planes holds at least width*height
        // samples.
        if (network is null || thumb.Planes.Length < 3)
        {
            return null;
        }

        var width = thumb.Width;
        var height = thumb.Height;

        // Network input: RGB planes in [0, 1].
        var outWidth = width * Scale;
        var outHeight = height * Scale;

        var full = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            full[c] = new float[width * height];
        }

        // The conversion uses full-range JFIF YCbCr-to-RGB coefficients with chroma centred on
        // 128. Each channel is clamped to 0–255 before scaling to [0, 1], because the network
        // works in that range.
        for (var i = 0; i < width * height; i++)
        {
            var y = thumb.Planes[0][i];
            var cb = thumb.Planes[1][i] - 128f;
            var cr = thumb.Planes[2][i] - 128f;
            full[0][i] = Math.Clamp(y + 1.402f * cr, 0f, 255f) / 255f;
            full[1][i] = Math.Clamp(y - 0.344136f * cb - 0.714136f * cr, 0f, 255f) / 255f;
            full[2][i] = Math.Clamp(y + 1.772f * cb, 0f, 255f) / 255f;
        }

        var input = full;
        // Run returns three RGB planes of outWidth*outHeight, which are the network residual plus
        // the nearest input pixel.
        var sub = Run(network, input, width, height, cancellation);

        // Network output converted back to YCC at the upscaled size.
        var result = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            result[c] = new float[outWidth * outHeight];
        }

        for (var i = 0; i < outWidth * outHeight; i++)
        {
            // Network output may overshoot [0, 1], so it is clamped before the forward RGB-to-YCC
            // conversion back to the thumbnail's 0–255 scale.
            var r = Math.Clamp(sub[0][i], 0f, 1f) * 255f;
            var g = Math.Clamp(sub[1][i], 0f, 1f) * 255f;
            var b = Math.Clamp(sub[2][i], 0f, 1f) * 255f;
            result[0][i] = 0.299f * r + 0.587f * g + 0.114f * b;
            result[1][i] = -0.168736f * r - 0.331264f * g + 0.5f * b + 128f;
            result[2][i] = 0.5f * r - 0.418688f * g - 0.081312f * b + 128f;
        }

        // Bicubic upscale of every plane: the blend's low-frequency base.
        var bicubic = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            // The bicubic base is taken directly from the thumbnail's YCC planes, so it shares the
            // same scale as result.
            bicubic[c] = Bicubic(thumb.Planes[c], width, height);
        }

        // Region mask at the upscaled size: pixels whose bicubic Cr lies in
        // (135, 175) and Cb in (80, 128).
        var roi = new float[outWidth * outHeight];
        for (var i = 0; i < roi.Length; i++)
        {
            roi[i] = bicubic[2][i] is > 135f and < 175f && bicubic[1][i] is > 80f and < 128f ? 1f : 0f;
        }

        // Dilated and softened mask: inside it the network's contribution
        // is cut to a fifth, elsewhere the network output is used as is.
        var core = Blur(Dilate(roi, outWidth, outHeight, 2), outWidth, outHeight, 2.0);

        // Each plane is blended and projected on its own; the planes do not interact after this
        // point.
        var combined = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            var blend = new float[outWidth * outHeight];
            for (var i = 0; i < blend.Length; i++)
            {
                // core 0 keeps the network value, and core 1 keeps a fifth of the network's
                // difference from bicubic. For example, bicubic 100, network 150 and core 1 give
                // 100 + 0.2·50 = 110.
                blend[i] = bicubic[c][i] + (1f - 0.8f * core[i]) * (result[c][i] - bicubic[c][i]);
            }

            // Iterative projection (range correction): add the thumbnail's
            // residuals (original minus the current image's 4x4 means) back
            // in, upsampled; each step makes the image agree further with
            // the thumbnail's known blocks.
            for (var iteration = 0; iteration < Projections; iteration++)
            {
                // There is one residual per thumbnail pixel: the thumbnail value minus the mean of
                // its 16 blended pixels.
                var residual = new float[width * height];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var mean = 0f;
                        for (var yy = 0; yy < Scale; yy++)
                        {
                            for (var xx = 0; xx < Scale; xx++)
                            {
                                mean += blend[(y * Scale + yy) * outWidth + x * Scale + xx];
                            }
                        }

                        // For example, a thumbnail value of 120 with a block mean of 117.5 gives a
                        // residual of +2.5.
                        residual[y * width + x] = thumb.Planes[c][y * width + x] - (mean / (Scale * Scale));
                    }
                }

                // The bicubic spread of the residual is not constant within a block and leaks into
                // its neighbours, so one pass does not zero the error; the six passes shrink it
                // step by step.
                var upsampled = Bicubic(residual, width, height);
                for (var i = 0; i < blend.Length; i++)
                {
                    blend[i] += upsampled[i];
                }
            }

            for (var i = 0; i < blend.Length; i++)
            {
                // Clamping comes after projection, so blocks near 0 or 255 can end with means that
                // differ from the thumbnail.
                blend[i] = Math.Clamp(blend[i], 0f, 255f);
            }

            combined[c] = blend;
        }

        return new YccPicture(outWidth, outHeight, combined);
    }

    private static float[][] Run(Layer[] layers, float[][] input, int w, int h, CancellationToken cancellation)
    {
        // Each plane gets a one-pixel zero border (side = w + 2), so every 3x3 tap of an interior
        // pixel reads inside the array.
        var side = w + 2;
        var size = side * (h + 2);
        var planes = new float[input.Length][];
        for (var c = 0; c < input.Length; c++)
        {
            planes[c] = new float[size];
            for (var y = 0; y < h; y++)
            {
                input[c].AsSpan(y * w, w).CopyTo(planes[c].AsSpan((y + 1) * side + 1));
            }
        }

        var source = planes;
        foreach (var layer in layers)
        {
            cancellation.ThrowIfCancellationRequested();
            var next = new float[layer.Out][];
            // Output channels are computed in parallel; each task writes only its own plane and
            // next[o], and source is only read.
            Parallel.For(0, layer.Out, o =>
            {
                var bias = layer.Bias[o];
                var plane = new float[size];
                var rowStart = side + 1;
                // The span runs from interior pixel (1,1) to (h,w) as one contiguous run,
                // including the side padding cells between rows, which are zeroed afterwards. The
                // top and bottom padding rows are never written.
                var span = h * side - 2;
                plane.AsSpan(rowStart, span).Fill(bias);
                for (var c = 0; c < layer.In; c++)
                {
                    for (var dy = 0; dy < 3; dy++)
                    {
                        for (var dx = 0; dx < 3; dx++)
                        {
                            var weight = layer.Weights[((o * layer.In + c) * 3 + dy) * 3 + dx];
                            // A 3x3 convolution is done as nine shifted multiply-adds per input
                            // channel. The shift (dy−1)·side + (dx−1) moves the source window to
                            // the neighbour at that tap. The weight index follows the
                            // [Out][In][3][3] layout.
                            Axpy(plane.AsSpan(rowStart, span), source[c].AsSpan(rowStart + (dy - 1) * side + (dx - 1), span), weight);
                        }
                    }
                }

                // Keep the left and right 1px padding columns zero.
                for (var y = 1; y <= h; y++)
                {
                    // The next layer reads these cells as the zero border of its convolution, so
                    // leaving bias or accumulated values here would leak into edge pixels.
                    plane[y * side] = 0f;
                    plane[y * side + w + 1] = 0f;
                }

                if (layer.Slopes is { } slopes)
                {
                    // Negative outputs are multiplied by this channel's slope; for example, −0.4
                    // with slope 0.25 becomes −0.1. The last layer skips this and stays linear.
                    var k = slopes[o];
                    for (var i = rowStart; i < rowStart + span; i++)
                    {
                        if (plane[i] < 0f)
                        {
                            plane[i] *= k;
                        }
                    }
                }

                next[o] = plane;
            });
            // Each layer's planes become the next layer's input, so layer order must match the
            // file order.
            source = next;
        }

        // Last layer: pixel shuffle (out 16*c + 4*dy + dx) into the net
        // image; image = network + input (the net learned the RESIDUAL).
        var outWidth = w * Scale;
        var outHeight = h * Scale;
        var result = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            var img = new float[outWidth * outHeight];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    var baseValue = input[c][y * w + x];
                    for (var yy = 0; yy < Scale; yy++)
                    {
                        for (var xx = 0; xx < Scale; xx++)
                        {
                            // Channel = 16·colour + 4·row + column inside the block. For example,
                            // green (c = 1) at sub-pixel row 2, column 3 reads channel 16 + 8 + 3
                            // = 27.
                            var channel = ((c * Scale) + yy) * Scale + xx;
                            // The padded index (y+1)·side + x+1 skips the border, and baseValue
                            // adds the input pixel because the network output is a residual.
                            var value = source[channel][(y + 1) * side + x + 1] + baseValue;
                            img[(y * Scale + yy) * outWidth + x * Scale + xx] = value;
                        }
                    }
                }
            }

            result[c] = img;
        }

        return result;
    }

    /// <summary>into[i] += from[i] * weight: the conv hot loop (float lanes).</summary>
    private static void Axpy(Span<float> into, ReadOnlySpan<float> from, float weight)
    {
        var i = 0;
        // Whole Vector<float> lanes are processed first; the scalar loop finishes the remainder or
        // the entire span when acceleration is off. from must be at least as long as into.
        if (System.Numerics.Vector.IsHardwareAccelerated && into.Length >= System.Numerics.Vector<float>.Count)
        {
            var w = new System.Numerics.Vector<float>(weight);
            for (; i <= into.Length - System.Numerics.Vector<float>.Count; i += System.Numerics.Vector<float>.Count)
            {
                var v = new System.Numerics.Vector<float>(from[i..]) * w;
                (new System.Numerics.Vector<float>(into[i..]) + v).CopyTo(into[i..]);
            }
        }

        for (; i < into.Length; i++)
        {
            into[i] += from[i] * weight;
        }
    }

    /// <summary>Bicubic upscale by <see cref="Scale"/> (a=-0.75, border
    /// replicate).</summary>
    private static float[] Bicubic(float[] plane, int w, int h)
    {
        var outW = w * PhotoEnhancer.Scale;
        var outH = h * PhotoEnhancer.Scale;
        // Horizontal and vertical taps are precomputed once: four source indices and weights per
        // output column and per output row.
        var (hIndices, hWeights) = Taps(w, outW);
        var (vIndices, vWeights) = Taps(h, outH);
        // The first pass widens each source row to outW, and the second pass filters those rows
        // vertically to outH.
        var tmp = new float[h * outW];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < outW; x++)
            {
                var sum = 0f;
                for (var t = 0; t < 4; t++)
                {
                    sum += plane[y * w + hIndices[x * 4 + t]] * hWeights[x * 4 + t];
                }

                tmp[y * outW + x] = sum;
            }
        }

        var result = new float[outW * outH];
        for (var y = 0; y < outH; y++)
        {
            for (var x = 0; x < outW; x++)
            {
                var sum = 0f;
                for (var t = 0; t < 4; t++)
                {
                    sum += tmp[vIndices[y * 4 + t] * outW + x] * vWeights[y * 4 + t];
                }

                result[y * outW + x] = sum;
            }
        }

        return result;
    }

    private static (int[] Indices, float[] Weights) Taps(int n, int N)
    {
        var indices = new int[N * 4];
        var weights = new float[N * 4];
        for (var o = 0; o < N; o++)
        {
            // This maps an output pixel centre back to source coordinates. For o = 0, sample =
            // 0.125 − 0.5 = −0.375, giving floor −1 and frac 0.625.
            var sample = (o + 0.5) / Scale - 0.5;
            var floor = (int)Math.Floor(sample);
            var frac = sample - floor;
            for (var t = 0; t < 4; t++)
            {
                // Out-of-range taps repeat the edge pixel. In the o = 0 example, taps −2..1 clamp
                // to 0, 0, 0, 1; for o = 5, sample 0.875 gives taps 0, 0, 1, 2.
                indices[o * 4 + t] = Math.Clamp(floor - 1 + t, 0, n - 1);
                weights[o * 4 + t] = (float)Cubic(Math.Abs(frac - (t - 1)));
            }
        }

        return (indices, weights);
    }

    private static double Cubic(double x)
    {
        if (x <= 1)
        {
            // This is the cubic convolution kernel with a = −0.75: 1 at 0, 0 at 1 and 2, and
            // slightly negative between 1 and 2, so results can overshoot the inputs.
            return (1.25 * x - 2.25) * x * x + 1;
        }

        if (x < 2)
        {
            return ((-0.75 * x + 3.75) * x - 6) * x + 3;
        }

        return 0;
    }

    /// <summary>Separable binary max filter over a float mask.</summary>
    private static float[] Dilate(float[] mask, int w, int h, int radius)
    {
        // A 5x5 neighbourhood maximum (for radius 2) is done as a row pass then a column pass,
        // with edges clamped. A single set pixel grows into a square of side 2·radius+1.
        var horizontal = new float[mask.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var m = 0f;
                for (var d = -radius; d <= radius; d++)
                {
                    m = Math.Max(m, mask[y * w + Math.Clamp(x + d, 0, w - 1)]);
                }

                horizontal[y * w + x] = m;
            }
        }

        var vertical = new float[mask.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var m = 0f;
                for (var d = -radius; d <= radius; d++)
                {
                    m = Math.Max(m, horizontal[Math.Clamp(y + d, 0, h - 1) * w + x]);
                }

                vertical[y * w + x] = m;
            }
        }

        return vertical;
    }

    /// <summary>Separable Gaussian, kernel radius 3*sigma.</summary>
    private static float[] Blur(float[] plane, int w, int h, double sigma)
    {
        // With sigma 2 the radius is 6, giving 13 taps normalised to sum to 1, so a uniform mask
        // region keeps its value after blurring.
        var radius = (int)Math.Ceiling(3 * sigma);
        var kernel = new float[2 * radius + 1];
        double total = 0;
        for (var d = -radius; d <= radius; d++)
        {
            total += Math.Exp(-d * d / (2 * sigma * sigma));
        }

        for (var d = -radius; d <= radius; d++)
        {
            kernel[d + radius] = (float)(Math.Exp(-d * d / (2 * sigma * sigma)) / total);
        }

        var horizontal = new float[plane.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var v = 0f;
                for (var d = -radius; d <= radius; d++)
                {
                    v += plane[y * w + Math.Clamp(x + d, 0, w - 1)] * kernel[d + radius];
                }

                horizontal[y * w + x] = v;
            }
        }

        var vertical = new float[plane.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var v = 0f;
                for (var d = -radius; d <= radius; d++)
                {
                    v += horizontal[Math.Clamp(y + d, 0, h - 1) * w + x] * kernel[d + radius];
                }

                vertical[y * w + x] = v;
            }
        }

        return vertical;
    }
}
