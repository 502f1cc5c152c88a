/*
 * Turns a grey image with one byte per pixel into a Mask, working only inside a border of padding
 * pixels. The threshold is either Otsu's value, a manual value, or, for artwork, Otsu's value
 * shifted toward the bright end. Photo mode instead compares each pixel with a local background
 * estimate built from sliding max and min filters.
 */
using System;

namespace BraveLix
{
    internal static class PhotoConversion
    {
        public const int Photo = 0;
        public const int Artwork = 1;
        public const int Manual = 2;

        /// <summary>
        /// Counts only pixels inside the padding border.
        /// </summary>
        public static int[] Histogram(byte[] pixels, int w, int h, int padding)
        {
            var histogram = new int[256];
            for (int y = padding; y < h - padding; y++)
                for (int x = padding; x < w - padding; x++)
                    histogram[pixels[y * w + x]]++;
            return histogram;
        }

        /// <summary>
        /// Otsu's method: maximizes w_b*w_o*(mean_b-mean_o)², where levels up to and including
        /// `level` form the first class. Returns 128 if no level splits the pixels into two
        /// non-empty classes, as with a one-level image.
        /// </summary>
        public static int Threshold(int[] histogram, int total)
        {
            double sum = 0;
            for (int i = 0; i < 256; i++) sum += i * histogram[i];
            double backgroundSum = 0;
            int backgroundWeight = 0, best = 128;
            double bestValue = 0;
            for (int level = 0; level < 256; level++)
            {
                backgroundWeight += histogram[level];
                backgroundSum += level * histogram[level];
                int objectWeight = total - backgroundWeight;
                if (backgroundWeight == 0 || objectWeight == 0) continue;
                double difference = backgroundSum / backgroundWeight -
                    (sum - backgroundSum) / objectWeight;
                double value = (double)backgroundWeight * objectWeight * difference * difference;
                if (value > bestValue) { bestValue = value; best = level; }
            }
            return best;
        }

        /// <summary>
        /// First level whose cumulative count reaches total*portion; 255 if that count is never
        /// reached.
        /// </summary>
        private static int Percentile(int[] histogram, int total, double portion)
        {
            int count = 0;
            for (int i = 0; i < 256; i++)
            {
                count += histogram[i];
                if (count >= total * portion) return i;
            }
            return 255;
        }

        public static Mask Convert(byte[] input, int w, int h, int padding, int mode,
            int sensitivity, int manual, bool invert)
        {
            var mask = new Mask(w, h);
            int inner = (w - padding * 2) * (h - padding * 2);
            if (inner <= 0) return mask;
            var histogram = Histogram(input, w, h, padding);
            int low = Percentile(histogram, inner, 0.02);
            int high = Percentile(histogram, inner, 0.94);
            // Maps sensitivity 0..100 to -1..1.
            double sensitivityValue = (sensitivity - 50) / 50.0;
            int threshold = mode == Manual ? manual : Threshold(histogram, inner);
            // Moves the threshold 13% of the way toward the 94th percentile at sensitivity 50,
            // ranging from -14% to 40%. Example: threshold 100 and high 200 give 113.
            if (mode == Artwork)
                threshold = Math.Max(0, Math.Min(253,
                    (int)Math.Round(threshold + (high - threshold) * (0.13 + sensitivityValue * 0.27))));
            byte[] dark = null;
            if (mode == Photo)
            {
                // Window radius is a ninth of the larger inner side, clamped to 5..54; example:
                // 450 gives 50.
                int radius = Math.Max(5, Math.Min(54, Math.Max(w - padding * 2, h - padding * 2) / 9));
                var lightX = Extrema(input, w, h, padding, radius, true, true);
                var light = Extrema(lightX, w, h, padding, radius, false, true);
                // A max pass and then a min pass, each split into horizontal and vertical runs,
                // fill in dark strokes narrower than the window with the brightness around them.
                var darkX = Extrema(light, w, h, padding, radius, true, false);
                dark = Extrema(darkX, w, h, padding, radius, false, false);
            }
            for (int y = padding; y < h - padding; y++)
            {
                for (int x = padding; x < w - padding; x++)
                {
                    int index = y * w + x;
                    int value = input[index];
                    bool selected = value <= threshold;
                    if (dark != null)
                    {
                        // glow is floored at 57% of the 94th percentile. brightMargin is 0.302 at
                        // sensitivity 0, 0.19 at 50 and 0.078 at 100.
                        double glow = Math.Max(dark[index], high * 0.57);
                        double brightMargin = 0.19 - sensitivityValue * 0.112;
                        bool glowStroke = glow - value >= Math.Max(8, glow * brightMargin);
                        // Solid dark areas count only when the image spans at least 22 grey levels
                        // between its 2nd and 94th percentiles.
                        bool solidDark = high - low >= 22 &&
                            value <= Math.Min(high * 0.43, threshold + 8 + sensitivityValue * 13);
                        selected = glowStroke || solidDark;
                    }
                    // invert flips the selection; padding pixels are not written here.
                    mask.Data[index] = selected != invert;
                }
            }
            return mask;
        }

        /// <summary>
        /// Sliding-window maximum or minimum along rows or columns, using a monotonic deque of
        /// positions. The window is center±radius, clipped to the inner range, and each position is
        /// pushed once per line. Output outside the inner rectangle is left zero.
        /// </summary>
        private static byte[] Extrema(byte[] source, int w, int h, int padding, int radius,
            bool horizontal, bool maximum)
        {
            var output = new byte[source.Length];
            int length = horizontal ? w : h, lines = horizontal ? h : w, step = horizontal ? 1 : w;
            int start = padding, end = length - padding, capacity = length;
            int[] deque = new int[capacity];
            for (int line = padding; line < lines - padding; line++)
            {
                int baseIndex = horizontal ? line * w : line, front = 0, count = 0, pointer = start;
                for (int center = start; center < end; center++)
                {
                    int limit = Math.Min(end - 1, center + radius);
                    while (pointer <= limit)
                    {
                        byte incoming = source[baseIndex + pointer * step];
                        // Drops earlier positions that incoming equals or beats. The front
                        // therefore holds the window's extreme, and on a tie it holds the newest
                        // position, which stays in the window longest.
                        while (count > front && (maximum ?
                            source[baseIndex + deque[count - 1] * step] <= incoming :
                            source[baseIndex + deque[count - 1] * step] >= incoming)) count--;
                        deque[count++] = pointer++;
                    }
                    while (deque[front] < center - radius) front++;
                    output[baseIndex + center * step] = source[baseIndex + deque[front] * step];
                }
            }
            return output;
        }
    }
}
