/*
 * Turns a grayscale page into a boolean ink mask using OpenCV. Extract runs a fixed pipeline, and
 * each option can switch off its stage: flatten uneven lighting, straighten small skew, binarise
 * with a local adaptive threshold, drop small specks, merge in long horizontal and vertical runs,
 * and clear dark frames left by the scanner. Each stage reads the Mat the previous stage produced.
 * Extract disposes its intermediate Mats through nested using blocks, and the final mask can be
 * downscaled before it is copied into a ContentMask.
 */
using System;
using System.Runtime.InteropServices;
using OpenCvSharp;
using SeltaLor.Engine.Model;
using SeltaLor.Engine.Vision;
using CvSize = OpenCvSharp.Size;

namespace SeltaLor.Engine.OpenCv
{
    /// <summary>OpenCvSharp 内容遮罩提取。</summary>
    public sealed class OpenCvVisionBackend : IContentMaskExtractor
    {
        public string BackendName
        {
            get { return "opencvsharp-4.8"; }
        }

        public ContentMask Extract(GrayPage page, VisionOptions options)
        {
            if (page == null) throw new ArgumentNullException("page");
            if (options == null) throw new ArgumentNullException("options");

            // The page is first copied into a single-channel 8-bit Mat, and every later stage
            // works on that buffer or on buffers derived from it.
            using (Mat gray = ToMat(page))
            using (Mat bw = new Mat())
            {
                if (options.NormalizeIllumination) NormalizeIllumination(gray, bw);
                else gray.CopyTo(bw);

                using (Mat deskewed = new Mat())
                {
                    if (options.Deskew) Deskew(bw, deskewed, options.MaxDeskewAngleDegrees);
                    else bw.CopyTo(deskewed);

                    using (Mat ink = new Mat())
                    {
                        // The block size for the adaptive threshold is always odd and at least 3.
                        // A radius of 7 gives 15, and a radius of 0 or less gives 3.
                        int window = Math.Max(3, options.AdaptiveWindowRadius * 2 + 1);
                        if (window % 2 == 0) window++;
                        // With BinaryInv, a pixel becomes 255 (ink) when it is darker than its
                        // Gaussian-weighted local mean minus 10. So dark text reads as ink even
                        // where the paper tone varies.
                        Cv2.AdaptiveThreshold(deskewed, ink, 255, AdaptiveThresholdTypes.GaussianC, ThresholdTypes.BinaryInv, window, 10);

                        if (options.DenoiseSpeckle)
                            RemoveSpeckle(ink, options.MinComponentArea);

                        // Line detection below reads from ink, which has already been despeckled.
                        // The results are merged into this copy, so ink itself stays unchanged.
                        using (Mat strong = ink.Clone())
                        {
                            if (options.DetectTableLines)
                            using (Mat horizontalLines = DetectLines(ink, true))
                            using (Mat verticalLines = DetectLines(ink, false))
                            {
                                Cv2.BitwiseOr(strong, horizontalLines, strong);
                                Cv2.BitwiseOr(strong, verticalLines, strong);
                            }

                            // Borders are found from the deskewed grayscale image, so their
                            // coordinates line up with strong.
                            if (options.RemoveScanBorders)
                                SuppressScanBorders(deskewed, strong);

                            // A factor below 1 is raised to 1, which means no downscaling.
                            return ToContentMask(strong, Math.Max(1, options.DownscaleFactor));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears ink components whose pixel area falls below a threshold. A 3x3 median blur first
        /// removes isolated single pixels.
        /// </summary>
        private static void RemoveSpeckle(Mat ink, int minComponentArea)
        {
            Cv2.MedianBlur(ink, ink, 3);

            int w = ink.Width, h = ink.Height;
            // If no explicit area is given, the minimum scales with page size. A 2400x3000 page
            // gives 7,200,000/120000 = 60 pixels, and a small 600x800 page gives 4, which is
            // raised to the floor of 10.
            int minArea = minComponentArea > 0 ? minComponentArea : Math.Max(10, (w * h) / 120000);

            using (Mat labels = new Mat())
            using (Mat stats = new Mat())
            using (Mat centroids = new Mat())
            {
                int n = Cv2.ConnectedComponentsWithStats(ink, labels, stats, centroids);
                // Label 0 is the background, so a count of 1 or less means the image has no ink
                // components.
                if (n <= 1) return;

                bool[] keep = new bool[n];
                bool anyRemoved = false;
                for (int i = 1; i < n; i++)
                {
                    // Column 4 of the stats table is the component's pixel area. Index 0 is left
                    // false but is never read as a real component here.
                    keep[i] = stats.At<int>(i, 4) >= minArea;
                    if (!keep[i]) anyRemoved = true;
                }
                // If every component is large enough, the per-pixel pass below is skipped.
                if (!anyRemoved) return;

                using (Mat<int> labelsLocal = new Mat<int>(labels))
                using (Mat<byte> inkLocal = new Mat<byte>(ink))
                {
                    MatIndexer<int> labelIdx = labelsLocal.GetIndexer();
                    MatIndexer<byte> inkIdx = inkLocal.GetIndexer();
                    for (int yy = 0; yy < h; yy++)
                    for (int xx = 0; xx < w; xx++)
                    {
                        int lab = labelIdx[yy, xx];
                        // Each pixel whose component was rejected is set to 0.
                        if (!keep[lab]) inkIdx[yy, xx] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Copies data.Length bytes from Luminance into the Mat's buffer. The buffer is
        /// height×width bytes, so Luminance is expected to hold one byte per pixel in row-major
        /// order.
        /// </summary>
        private static Mat ToMat(GrayPage page)
        {
            Mat m = new Mat(page.Height, page.Width, MatType.CV_8UC1);
            byte[] data = page.Luminance;
            Marshal.Copy(data, 0, m.Data, data.Length);
            return m;
        }

        /// <summary>
        /// Divides each pixel by a heavily blurred background estimate, so the paper comes out near
        /// 255 and shading or gradients are flattened.
        /// </summary>
        private static void NormalizeIllumination(Mat src, Mat dst)
        {
            // The division binds before the bit-or, so the kernel is (shorter side / 8) forced
            // odd, and never less than 31. A 2400x3000 page gives 300|1 = 301.
            int blurK = Math.Max(31, Math.Min(src.Width, src.Height) / 8 | 1);
            using (Mat bg = new Mat())
            {
                Cv2.GaussianBlur(src, bg, new CvSize(blurK, blurK), 0, 0, BorderTypes.Reflect101);
                using (Mat srcF = new Mat())
                using (Mat bgF = new Mat())
                {
                    src.ConvertTo(srcF, MatType.CV_32F);
                    bg.ConvertTo(bgF, MatType.CV_32F);
                    // Adding 1 keeps the divisor above zero where the background is black.
                    Cv2.Add(bgF, new Scalar(1), bgF);
                    using (Mat ratio = new Mat())
                    {
                        // The ratio is scaled by 255. A pixel equal to its background maps to
                        // about 255, and darker ink maps proportionally lower.
                        Cv2.Divide(srcF, bgF, ratio, 255.0);
                        Cv2.Min(ratio, new Scalar(255), ratio);
                        ratio.ConvertTo(dst, MatType.CV_8UC1);
                    }
                }
            }
        }

        /// <summary>
        /// Measures skew from the minimum-area rectangle around all dark pixels and rotates the
        /// page back by that angle.
        /// </summary>
        private static void Deskew(Mat src, Mat dst, double maxAngleDegrees)
        {
            using (Mat thr = new Mat())
            {
                // Otsu picks the threshold automatically, and BinaryInv makes dark pixels nonzero
                // so FindNonZero collects the ink.
                Cv2.Threshold(src, thr, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
                using (Mat pts = new Mat())
                {
                    Cv2.FindNonZero(thr, pts);
                    // Fewer than 50 ink points are too few for a reliable angle, so the image
                    // passes through unchanged.
                    if (pts.Rows < 50) { src.CopyTo(dst); return; }
                    RotatedRect rect = Cv2.MinAreaRect(pts);
                    double angle = rect.Angle;
                    // Folds the rectangle angle into [-45, 45]. For example, 88 becomes -2.
                    if (angle < -45) angle += 90;
                    if (angle > 45) angle -= 90;

                    // Angles under 0.3° are treated as straight, and angles beyond the configured
                    // maximum are left uncorrected.
                    if (Math.Abs(angle) < 0.3 || Math.Abs(angle) > maxAngleDegrees) { src.CopyTo(dst); return; }

                    // Rotation is about the page centre at the same size. Uncovered corners are
                    // filled with white (255) so they do not turn into ink.
                    using (Mat rotation = Cv2.GetRotationMatrix2D(new OpenCvSharp.Point2f(src.Width / 2f, src.Height / 2f), angle, 1.0))
                        Cv2.WarpAffine(src, dst, rotation, src.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));
                }
            }
        }

        /// <summary>
        /// Morphological opening with a 1-pixel-thick bar keeps only ink runs at least len long in
        /// one direction. The returned Mat belongs to the caller.
        /// </summary>
        private static Mat DetectLines(Mat ink, bool horizontal)
        {
            // The bar is 1/15 of the page extent but at least 20 pixels, so a 2400-pixel-wide page
            // needs horizontal runs of 160 pixels.
            int len = horizontal ? Math.Max(20, ink.Width / 15) : Math.Max(20, ink.Height / 15);
            CvSize size = horizontal ? new CvSize(len, 1) : new CvSize(1, len);
            using (Mat ker = Cv2.GetStructuringElement(MorphShapes.Rect, size))
            {
                Mat lines = new Mat();
                Cv2.MorphologyEx(ink, lines, MorphTypes.Open, ker);
                return lines;
            }
        }

        /// <summary>
        /// Finds very dark regions (value 50 or below) that touch an image edge and span most of
        /// the page, and erases their pixels from strong.
        /// </summary>
        private static void SuppressScanBorders(Mat gray, Mat strong)
        {
            using (Mat bin = new Mat())
            {
                Cv2.Threshold(gray, bin, 50, 255, ThresholdTypes.BinaryInv);
                using (Mat labels = new Mat())
                using (Mat stats = new Mat())
                using (Mat centroids = new Mat())
                {
                    int n = Cv2.ConnectedComponentsWithStats(bin, labels, stats, centroids);
                    int w = gray.Width, h = gray.Height;
                    if (n <= 1) return;

                    using (Mat<int> labelsLocal = new Mat<int>(labels))
                    {
                        MatIndexer<int> labelIdx = labelsLocal.GetIndexer();
                        bool[] onBorder = new bool[n];
                        for (int x = 0; x < w; x++)
                        {
                            // Marks every label that appears on the top or bottom row.
                            onBorder[labelIdx[0, x]] = true;
                            onBorder[labelIdx[h - 1, x]] = true;
                        }
                        for (int y = 0; y < h; y++)
                        {
                            // Marks every label that appears on the left or right column.
                            onBorder[labelIdx[y, 0]] = true;
                            onBorder[labelIdx[y, w - 1]] = true;
                        }

                        bool[] remove = new bool[n];
                        bool anyRemove = false;
                        for (int i = 1; i < n; i++)
                        {
                            if (!onBorder[i]) continue;
                            int cw = stats.At<int>(i, 2);
                            int ch = stats.At<int>(i, 3);
                            // Columns 2 and 3 of the stats table are the bounding-box width and
                            // height. On a 2400-pixel-wide page, an edge-touching component needs
                            // a width of at least 1920 to count as border. Label 0 is skipped, so
                            // the background is never removed.
                            if (cw >= 0.8 * w || ch >= 0.8 * h)
                            {
                                remove[i] = true;
                                anyRemove = true;
                            }
                        }
                        if (!anyRemove) return;

                        // Despite its name, keep is set to 255 at pixels that must be removed. It
                        // is then inverted and ANDed into strong.
                        using (Mat keep = new Mat(h, w, MatType.CV_8UC1, Scalar.All(0)))
                        using (Mat<byte> keepLocal = new Mat<byte>(keep))
                        {
                            MatIndexer<byte> keepIdx = keepLocal.GetIndexer();
                            for (int y = 0; y < h; y++)
                            for (int x = 0; x < w; x++)
                                if (remove[labelIdx[y, x]]) keepIdx[y, x] = 255;
                            using (Mat invKeep = new Mat())
                            {
                                Cv2.BitwiseNot(keep, invKeep);
                                Cv2.BitwiseAnd(strong, invKeep, strong);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Optionally shrinks the mask by an integer factor and converts it to booleans in
        /// row-major order.
        /// </summary>
        private static ContentMask ToContentMask(Mat strongBin, int down)
        {
            Mat source = strongBin;
            Mat tmp = null;
            if (down > 1)
            {
                tmp = new Mat();
                // Integer division, with each side clamped to at least 1. A 2401-wide mask with
                // factor 4 becomes 600 wide.
                int nw = Math.Max(1, strongBin.Width / down), nh = Math.Max(1, strongBin.Height / down);
                // Area interpolation averages each block, so a cell's value reflects how much of
                // its block is ink.
                Cv2.Resize(strongBin, tmp, new CvSize(nw, nh), 0, 0, InterpolationFlags.Area);
                source = tmp;
            }

            int width = source.Width, height = source.Height;
            // Cloning gives a continuous buffer, so the width*height bytes read below are exactly
            // the rows in order.
            Mat continuous = source.Clone();
            try
            {
                byte[] bytes = new byte[width * height];
                Marshal.Copy(continuous.Data, bytes, 0, bytes.Length);
                bool[] inks = new bool[width * height];
                // A value of 16 or more counts as ink. After area averaging, that means roughly 6%
                // or more of the source block was ink.
                for (int i = 0; i < bytes.Length; i++) inks[i] = bytes[i] >= 16;
                if (tmp != null) tmp.Dispose();
                return new ContentMask(width, height, inks);
            }
            finally
            {
                if (continuous != null) continuous.Dispose();
            }
        }
    }
}
