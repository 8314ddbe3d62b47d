using OpenCvSharp;

namespace CardScanSeller.Services;

public class ImageProcessingService
{
    public static string? ProbeDebugPath; // null by default; set to a file path to log grow diagnostics

    /// <summary>Automatically detects and crops the card from an image.</summary>
    /// <param name="source">Input image</param>
    /// <param name="minAreaFraction">Minimum card area as fraction of image (default: 5% = 0.05)</param>
    public CropResult AutoCrop(Mat source, double minAreaFraction = 0.05)
    {
        if (source.Empty()) return new CropResult { Success = false, Message = "Empty image" };

        using var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);

        using var blurred = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);

        using var edgesCanny = new Mat();
        Cv2.Canny(blurred, edgesCanny, 40, 120, 3);

        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 7));
        Cv2.Dilate(edgesCanny, edgesCanny, kernel, iterations: 2);
        Cv2.Erode(edgesCanny, edgesCanny, kernel, iterations: 1);

        Cv2.FindContours(edgesCanny, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        double imageArea = source.Width * source.Height;
        Point2f[]? bestQuad = null;
        double maxArea = imageArea * minAreaFraction;

        foreach (var contour in contours)
        {
            double area = Cv2.ContourArea(contour);

            // Skip if too small relative to image
            if (area < maxArea) continue;

            double perimeter = Cv2.ArcLength(contour, closed: true);
            var approx = Cv2.ApproxPolyDP(contour, epsilon: 0.02 * perimeter, closed: true);

            // Only convex four-point approximations count as a card. The 2%-of-perimeter tolerance
            // folds rounded corners and small notches into straight sides.
            if (approx.Length == 4 && Cv2.IsContourConvex(approx))
            {
                // Raising the threshold to each accepted quad's area means a later quad must be
                // larger to replace it, so the loop ends holding the largest convex four-sided
                // contour.
                maxArea = area; // Update minimum threshold
                bestQuad = approx.Select(p => new Point2f(p.X, p.Y)).ToArray();
            }
        }

        // Fallback based on minimum area rect
        if (bestQuad == null)
        {
            // The fallback boxes the largest contour with a rotated rectangle, and only if it
            // still meets the minimum area. So a card outline that did not simplify to four points
            // can still be cropped.
            var largestContour = contours
                .OrderByDescending(c => Cv2.ContourArea(c))
                .FirstOrDefault();

            if (largestContour != null)
            {
                var largestArea = Cv2.ContourArea(largestContour);
                if (largestArea >= imageArea * minAreaFraction)
                {
                    var rect = Cv2.MinAreaRect(largestContour);
                    bestQuad = rect.Points();
                }
            }
        }

        // On failure the caller gets a copy of the input, never the input itself, so disposing the
        // result cannot release the source.
        if (bestQuad == null)
            return new CropResult { Success = false, Image = source.Clone(), Message = "No card detected" };

        var warped = WarpToRect(source, OrderCorners(bestQuad));
        return new CropResult { Success = true, Image = warped, Message = "OK" };
    }

    /// <summary>Expands the quad outward by <paramref name="frac"/> of its size about its own centroid, clamped to the frame.</summary>
    private static Point2f[] ExpandQuad(Point2f[] q, double frac, int w, int h)
    {
        float cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
        return q.Select(p => new Point2f(
            (float)Math.Max(0, Math.Min(w - 1, cx + (p.X - cx) * (1 + frac))),
            (float)Math.Max(0, Math.Min(h - 1, cy + (p.Y - cy) * (1 + frac))))).ToArray();
    }

    /// <summary>Returns corners ordered: top-left, top-right, bottom-right, bottom-left.</summary>
    private static Point2f[] OrderCorners(Point2f[] pts)
    {
        var corners = new Point2f[4];
        var sums = pts.Select(p => p.X + p.Y).ToArray();
        var diffs = pts.Select(p => p.X - p.Y).ToArray();

        // The top-left corner has the smallest x+y and the bottom-right the largest. The top-right
        // has the largest x−y and the bottom-left the smallest. This holds for quads roughly
        // aligned with the axes.
        corners[0] = pts[Array.IndexOf(sums, sums.Min())];   // top-left
        corners[2] = pts[Array.IndexOf(sums, sums.Max())];   // bottom-right
        corners[1] = pts[Array.IndexOf(diffs, diffs.Max())]; // top-right
        corners[3] = pts[Array.IndexOf(diffs, diffs.Min())]; // bottom-left
        return corners;
    }

    private static Mat WarpToRect(Mat source, Point2f[] corners)
    {
        float width1 = Distance(corners[0], corners[1]);
        float width2 = Distance(corners[3], corners[2]);
        float height1 = Distance(corners[0], corners[3]);
        float height2 = Distance(corners[1], corners[2]);

        // Each output side takes the longer of the two opposite edges, so a quad seen in
        // perspective is stretched, never squeezed.
        int dstW = (int)Math.Max(width1, width2);
        int dstH = (int)Math.Max(height1, height2);

        // Under 10 pixels on either side the quad is treated as degenerate and an unwarped copy is
        // returned.
        if (dstW < 10 || dstH < 10) return source.Clone();

        // The output is always portrait: a quad that is wider than tall is rotated a quarter turn.
        bool isLandscape = dstW > dstH;
        int longSide = isLandscape ? dstW : dstH;
        int shortSide = dstW > dstH ? dstH : dstW;

        // For a landscape quad the detected top-left maps to the output's top-right, which turns
        // the image a quarter turn clockwise. For example, a 300×200 quad becomes a 200-wide by
        // 300-tall image.
        Point2f[] destPoints = isLandscape
            ? new[]
            {
                new Point2f(shortSide, 0),
                new Point2f(shortSide, longSide),
                new Point2f(0, longSide),
                new Point2f(0, 0)
            }
            : new[]
            {
                new Point2f(0, 0),
                new Point2f(dstW, 0),
                new Point2f(dstW, dstH),
                new Point2f(0, dstH)
            };

        using var transform = Cv2.GetPerspectiveTransform(corners, destPoints);
        var result = new Mat();
        Cv2.WarpPerspective(source, result, transform, new Size(shortSide, longSide), InterpolationFlags.Linear, BorderTypes.Constant);
        return result;
    }

    private static float Distance(Point2f a, Point2f b)
        => (float)Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>Warp a provided (unordered) quad of corners out of the source image.</summary>
    public Mat WarpFromCorners(Mat source, Point2f[] corners) => WarpToRect(source, OrderCorners(corners));

    /// <summary>
    /// Detect every card of a flat arrangement (a full grid on the scanner bed, or the 9-pocket top
    /// half of a plastic page) so each can be warped out and filed individually. Each warp comes with
    /// its source quad so a detection can later be adjusted by moving a corner.
    /// </summary>
    public List<DetectedCard> AutoCropMultiple(Mat source, double minAreaFraction = 0.008, double maxAreaFraction = 0.9)
    {
        var results = new List<DetectedCard>();
        if (source.Empty()) return results;

        using var gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        using var blurred = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);

        double imageArea = source.Width * source.Height;
        double minArea = imageArea * minAreaFraction;
        double maxArea = imageArea * maxAreaFraction;
        var heights = new List<double>();   // detected card heights

        // Primary: Canny + dilate/erode.
        AcceptCardContours(EdgeContours(blurred), source, minArea, maxArea, results, heights);
        // Fallback for frames a plain adaptive threshold finds whole.
        AcceptCardContours(AdaptiveContours(blurred), source, minArea, maxArea, results, heights);

        if (results.Count == 0) return results;

        // Measure the bed's gray level once per scan and pass it down.
        double? globalBed = TryBedGray(gray, out double bedGray) ? bedGray : null;

        // Grow each detection until the bed meets everything outside. Snapshot the detected bounds
        // first so neighbours cap each other's growth by their original extent.
        var snapshot = results.Select(r => r.Bounds).ToList();
        // Every card grows against the pre-growth snapshot. Growing one card therefore never
        // changes the caps of cards handled after it, and the processing order does not matter.
        for (int i = 0; i < results.Count; i++) GrowToBackground(source, gray, results[i], snapshot, i, globalBed);

        // Group into rows (top-to-bottom), then columns (left-to-right within each row).
        double rowThresh = (heights.Count > 0
            ? heights.OrderBy(x => x).ElementAt(heights.Count / 2) : 100) * 0.5;
        var byY = results.OrderBy(r => r.Bounds.Top + r.Bounds.Height / 2.0).ToList();
        int row = 0; double? anchor = null;
        foreach (var r in byY)
        {
            double cy = r.Bounds.Top + r.Bounds.Height / 2.0;
            // The anchor is the first (topmost) centre of the current row, not the previous card.
            // A slow drift down a slanted row therefore still splits once it passes the threshold.
            if (anchor == null) anchor = cy;
            else if (cy - anchor.Value > rowThresh) { row++; anchor = cy; }
            r.Row = row;
        }

        var ordered = new List<DetectedCard>();
        foreach (var g in byY.GroupBy(r => r.Row).OrderBy(g => g.Key))
        {
            int col = 0;
            // Order is assigned in row-major reading order and matches the position in the
            // returned list.
            foreach (var r in g.OrderBy(r => r.Bounds.Left)) { r.Col = col++; r.Order = ordered.Count; ordered.Add(r); }
        }
        return ordered;
    }

    /// <summary>Canny + dilate/erode contour path.</summary>
    private static Point[][] EdgeContours(Mat blurred)
    {
        using var edges = new Mat();
        Cv2.Canny(blurred, edges, 35, 110, 3);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 7));
        Cv2.Dilate(edges, edges, kernel, iterations: 2);
        Cv2.Erode(edges, edges, kernel, iterations: 1);
        Cv2.FindContours(edges, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        return contours;
    }

    /// <summary>Adaptive-threshold contour path; contours overlapping earlier detections are skipped by the caller.</summary>
    private static Point[][] AdaptiveContours(Mat blurred)
    {
        using var adaptive = new Mat();
        Cv2.AdaptiveThreshold(blurred, adaptive, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.BinaryInv, 51, 10);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 7));
        Cv2.MorphologyEx(adaptive, adaptive, MorphTypes.Close, kernel, iterations: 2);
        Cv2.FindContours(adaptive, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        return contours;
    }

    /// <param name="results">Detections accepted so far this scan; new cards are appended.</param>
    /// <param name="heights">Each accepted card's bounding height, so the caller can pick a typical row break.</param>
    private static void AcceptCardContours(Point[][] contours, Mat source, double minArea, double maxArea,
        List<DetectedCard> results, List<double> heights)
    {
        foreach (var contour in contours)
        {
            double area = Cv2.ContourArea(contour);
            if (area < minArea || area > maxArea) continue;

            var rot = Cv2.MinAreaRect(contour);
            float w = rot.Size.Width, h = rot.Size.Height;
            if (w < 5 || h < 5) continue;

            // Bounded aspect + near-full rect fill, to reject smudges and card artwork lines.
            float aspect = Math.Min(w, h) / Math.Max(w, h);
            // The short-to-long side ratio must lie between 0.5 and 0.95. This rejects thin lines
            // and near-squares.
            if (aspect < 0.5f || aspect > 0.95f) continue; // bounded aspect (short/long side ~0.7)

            double rectArea = w * h;
            // The contour must fill at least 62% of its rotated rectangle.
            if (rectArea <= 0 || area / rectArea < 0.62) continue; // near-filled rect, so to reject smudges

            var bounds = Cv2.BoundingRect(contour);
            // A detection that overlaps an accepted one by more than half (intersection over
            // union) is skipped. This is what stops the adaptive pass from adding duplicates of
            // edge-pass cards.
            if (results.Any(r => BoxIoU(r.Bounds, bounds) > 0.5)) continue;

            // A hair of outward buffer so the warp keeps a sliver around the card.
            var quad = ExpandQuad(OrderCorners(rot.Points()), 0.02, source.Width, source.Height);
            var warped = WarpToRect(source, quad);
            results.Add(new DetectedCard { Image = warped, Bounds = bounds, Corners = quad });
            // The height stored is the pre-growth bounding height, so the row break ignores later
            // growth.
            heights.Add(bounds.Height);   // for the typical row break
        }
    }

    /// <summary>
    /// Estimates the scanner bed's gray level from flat patches along the image border. Returns false when
    /// too few patches are flat or when no value is shared by at least half of them.
    /// </summary>
    private static bool TryBedGray(Mat gray, out double bed)
    {
        bed = 0;
        int W = gray.Width, H = gray.Height;
        // Border patches are 1% of the image deep, at least 2 px. Each side is cut into 12 slices,
        // giving 48 patches in total.
        int cw = Math.Max(2, W / 100), ch = Math.Max(2, H / 100);
        var means = new List<double>();
        int total = 0;
        void Patch(Rect r)
        {
            total++;
            using var m = new Mat(gray, r);
            Cv2.MeanStdDev(m, out var mean, out var sd);
            // Only patches with standard deviation under 12 count as flat bed.
            if (sd.Val0 < 12) means.Add(mean.Val0);
        }
        for (int s = 0; s < 12; s++)   // 12 positions per side
        {
            int x0 = W * s / 12, x1 = W * (s + 1) / 12;              // slice edges
            int y0 = H * s / 12, y1 = H * (s + 1) / 12;
            Patch(new Rect(x0, 0,  x1 - x0, ch));                     // top
            Patch(new Rect(x0, H - ch, x1 - x0, ch));                 // bottom
            Patch(new Rect(0, y0, cw, y1 - y0));                      // left
            Patch(new Rect(W - cw, y0, cw, y1 - y0));                 // right
        }
        // Too few flat patches or no dominant value means no verdict.
        if (means.Count < total * 3 / 10) return false;
        means.Sort();   // single bad patches are outliers; the median survives
        bed = means[means.Count / 2];
        double median = bed;
        // At least half the flat patches must lie within 10 gray levels of the median. Otherwise
        // the border is too mixed to name a bed value.
        return means.Count(v => Math.Abs(v - median) <= 10) >= means.Count / 2;
    }

    /// <summary>
    /// Local bed estimate from flat rings just outside the card's bounds: the midpoint of the two ring
    /// means closest to each other, if they lie within 10 gray levels.
    /// </summary>
    private static bool TryLocalBed(Mat gray, Rect b, out double bed)
    {
        bed = 0;
        int W = gray.Width, H = gray.Height;
        // Rings are 1/40 of the card's shorter side, at least 3 px thick. Each sits 3 px clear of
        // the bounds. A ring that would leave the frame is simply not sampled.
        int ring = Math.Max(3, Math.Min(b.Width, b.Height) / 40);
        const int gap = 3;
        var patches = new List<Rect>();
        if (b.Left - gap - ring >= 0) patches.Add(new Rect(b.Left - gap - ring, b.Top, ring, b.Height));
        if (b.Right + gap + ring <= W) patches.Add(new Rect(b.Right + gap, b.Top, ring, b.Height));
        if (b.Top - gap - ring >= 0) patches.Add(new Rect(b.Left, b.Top - gap - ring, b.Width, ring));
        if (b.Bottom + gap + ring <= H) patches.Add(new Rect(b.Left, b.Bottom + gap, b.Width, ring));

        // Textured rings (sleeve, card art) can't speak for the bed and are left out.
        var flatMeans = new List<double>();
        foreach (var r in patches)
        {
            using var m = new Mat(gray, r);
            Cv2.MeanStdDev(m, out var mean, out var sd);
            if (sd.Val0 < 15) flatMeans.Add(mean.Val0);
        }
        if (flatMeans.Count < 2) return false;            // a lone flat ring is not trusted
        flatMeans.Sort();
        // The two closest flat ring means are taken, on the view that two agreeing sides are more
        // likely bed than card art.
        double bestGap = double.MaxValue, mid = 0;
        for (int i = 1; i < flatMeans.Count; i++)
            if (flatMeans[i] - flatMeans[i - 1] < bestGap) { bestGap = flatMeans[i] - flatMeans[i - 1]; mid = (flatMeans[i] + flatMeans[i - 1]) / 2; }
        if (bestGap > 10) return false;
        bed = mid;
        return true;
    }

    /// <summary>
    /// Grows a detected quad outward (top/bottom/left/right independently) until the ring outside it matches
    /// the bed: a side stops after a run of consecutive background lines, is padded slightly, and never passes
    /// its cap (a share of the card size, and half the gap to a neighbouring card in the same row or column).
    /// </summary>
    /// <param name="d">Card to grow. Mutates <see cref="DetectedCard.Image"/>,
    /// <see cref="DetectedCard.Bounds"/>, and <see cref="DetectedCard.Corners"/>.</param>
    /// <param name="snapshot">Bounding boxes of every card in the scan before growing, used as growth caps so a card
    /// can't spill into a neighbour's territory.</param>
    /// <param name="selfIndex">This card's index within <paramref name="snapshot"/>, skipped as a neighbour cap.</param>
    /// <param name="globalBed">Whole-scan bed gray level; null falls back to the per-card local estimate.</param>
    private static void GrowToBackground(Mat source, Mat gray, DetectedCard d, List<Rect> snapshot, int selfIndex, double? globalBed)
    {
        int W = gray.Width, H = gray.Height;
        var corners = OrderCorners(d.Corners);
        // The working box is the axis-aligned hull of the current corners, clipped to the frame.
        var b = new Rect(
            Math.Max(0, (int)Math.Floor(corners.Min(p => p.X))),
            Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y))),
            Math.Min(W, (int)Math.Ceiling(corners.Max(p => p.X))) - Math.Max(0, (int)Math.Floor(corners.Min(p => p.X))),
            Math.Min(H, (int)Math.Ceiling(corners.Max(p => p.Y))) - Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y))));
        int side = Math.Min(b.Width, b.Height);
        if (side < 20) return;   // too small to estimate
        double bed;
        if (globalBed.HasValue) bed = globalBed.Value;
        else if (!TryLocalBed(gray, b, out bed)) return;   // no local estimate: card stays untouched

        // Example for a 400 px shorter side: the stop run is 28 lines, the cap 88 px and the pad 6
        // px.
        int stopRun = Math.Max(6, (int)(side * 0.07));   // consecutive background lines that call a side "done"

        int cap = (int)(side * 0.22);
        int halfGapLeft = Math.Min(cap, b.Left);
        int halfGapRight = Math.Min(cap, W - b.Right);
        int halfGapUp = Math.Min(cap, b.Top);
        int halfGapDown = Math.Min(cap, H - b.Bottom);

        // Neighbours sharing a row or column cap growth at half the gap between the cards.
        for (int n = 0; n < snapshot.Count; n++)
        {
            if (n == selfIndex) continue;
            var other = snapshot[n];
            bool sameRow = other.Bottom > b.Top && other.Top < b.Bottom;
            // Row and column membership is tested by overlap of vertical or horizontal spans
            // against this card's box.
            bool sameCol = other.Right > b.Left && other.Left < b.Right;
            if (sameRow)
            {
                // A neighbour to the right caps growth at half the gap less 2 px, so the two cards
                // never meet in the middle. A neighbour that overlaps this side instead blocks
                // growth on it entirely.
                if (other.Left >= b.Right) halfGapRight = Math.Min(halfGapRight, Math.Max(0, (other.Left - b.Right) / 2 - 2));
                else if (other.Right > b.Right) halfGapRight = 0;
                if (other.Right <= b.Left) halfGapLeft = Math.Min(halfGapLeft, Math.Max(0, (b.Left - other.Right) / 2 - 2));
                else if (other.Left < b.Left) halfGapLeft = 0;
            }
            if (sameCol)
            {
                if (other.Top >= b.Bottom) halfGapDown = Math.Min(halfGapDown, Math.Max(0, (other.Top - b.Bottom) / 2 - 2));
                else if (other.Bottom > b.Bottom) halfGapDown = 0;
                if (other.Bottom <= b.Top) halfGapUp = Math.Min(halfGapUp, Math.Max(0, (b.Top - other.Bottom) / 2 - 2));
                else if (other.Top < b.Top) halfGapUp = 0;
            }
        }
        halfGapLeft = Math.Max(0, halfGapLeft);
        halfGapRight = Math.Max(0, halfGapRight);
        halfGapUp = Math.Max(0, halfGapUp);
        halfGapDown = Math.Max(0, halfGapDown);

        // Share of a one-pixel line that differs from the bed.
        double FracAt(Rect r)
        {
            using var mLocal = new Mat(gray, r);
            using var diff = new Mat();
            // A pixel counts as off-bed when it differs from the bed level by more than 12.
            Cv2.Absdiff(mLocal, new Scalar(bed), diff);
            Cv2.Threshold(diff, diff, 12, 255, ThresholdTypes.Binary);
            return (double)Cv2.CountNonZero(diff) / (r.Width * r.Height);
        }
        double FracColumn(int x) { return FracAt(new Rect(x, b.Top, 1, b.Height)); }
        double FracRow(int y) { return FracAt(new Rect(b.Left, y, b.Width, 1)); }

        int TakenStep(Func<int, double> fracAt, int capSide)
        {
            int lastHit = 0, run = 0;
            // The scan walks outward one line at a time up to the cap. A line with over 5% off-bed
            // pixels resets the background run.
            for (int step = 1; step <= capSide; step++)
            {
                if (fracAt(step) > 0.05) { lastHit = step; run = 0; }             // >5% card-colored content: still inside the card
                else if (++run >= stopRun) break;                                  // stopRun consecutive background steps = far enough
            }
            // If no line ever showed card content the side does not grow here. The pad below may
            // still add to it.
            if (lastHit == 0) return 0;
            // The 2 px margin past the last card line never exceeds the cap.
            return Math.Min(capSide, lastHit + 2);                                 // 2px padding margin
        }

        double FracLeft(int i) { return FracColumn(b.Left - i); }
        // Right and bottom start at the last inside pixel, since Rect.Right and Bottom are
        // exclusive. Step 1 is therefore the first line outside.
        double FracRight(int i) { return FracColumn(b.Right - 1 + i); }
        double FracTop(int i) { return FracRow(b.Top - i); }
        double FracBottom(int i) { return FracRow(b.Bottom - 1 + i); }

        int pixL = TakenStep(FracLeft, halfGapLeft);
        int pixR = TakenStep(FracRight, halfGapRight);
        int pixT = TakenStep(FracTop, halfGapUp);
        int pixB = TakenStep(FracBottom, halfGapDown);

        // Extra framing allowance on every side, still within the caps.
        int pad = Math.Max(4, (int)(side * 0.015));
        // Padding is added after the scan, but every side stays within its cap. A side with a zero
        // cap stays at zero.
        pixL = Math.Min(halfGapLeft, pixL + pad);
        pixR = Math.Min(halfGapRight, pixR + pad);
        pixT = Math.Min(halfGapUp, pixT + pad);
        pixB = Math.Min(halfGapDown, pixB + pad);

        // Diagnostics, written only when ProbeDebugPath is set.
        if (ProbeDebugPath != null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"card#{selfIndex} bed={bed:0.0} corners=[{string.Join(" ", corners.Select(p => $"({p.X:0},{p.Y:0})"))}] caps L{halfGapLeft} R{halfGapRight} T{halfGapUp} B{halfGapDown} stopRun={stopRun} grew L{pixL} R{pixR} T{pixT} B{pixB}\n  fracBelow:");
            for (int k = 1; k <= Math.Min(halfGapDown, 160); k += 8) sb.Append($" {k}:{FracRow(b.Bottom - 1 + k):0.00}");
            sb.Append('\n');
            // A failed diagnostic write is swallowed so logging can never stop a scan.
            try { System.IO.File.AppendAllText(ProbeDebugPath, sb.ToString()); } catch { }
        }

        // The sum is zero only when every side's cap was zero, since the pad is otherwise at least
        // 4 px.
        if (pixL + pixR + pixT + pixB == 0) return;   // nothing to grow: untouched

        // Move each corner outward by the growth of its two sides, clamped to the frame.
        var q = corners.ToArray();
        q[0].X -= pixL; q[0].Y -= pixT;
        q[1].X += pixR; q[1].Y -= pixT;
        q[2].X += pixR; q[2].Y += pixB;
        q[3].X -= pixL; q[3].Y += pixB;
        // Corners are clamped to the last valid pixel on each axis.
        for (int k = 0; k < 4; k++) { q[k].X = Math.Max(0, Math.Min(W - 1, q[k].X)); q[k].Y = Math.Max(0, Math.Min(H - 1, q[k].Y)); }

        var warped = WarpToRect(source, q);
        // The previous warp is released before it is replaced, since this card owns its Mat.
        d.Image.Dispose();
        d.Image = warped;
        d.Corners = q;
        // The new bounds are the pre-growth box widened by each side's growth. Later ordering uses
        // these grown bounds.
        d.Bounds = new Rect(b.Left - pixL, b.Top - pixT, b.Width + pixL + pixR, b.Height + pixT + pixB);
    }

    private static double BoxIoU(Rect a, Rect b)
    {
        int ix = Math.Max(a.Left, b.Left), iy = Math.Max(a.Top, b.Top);
        int ax = Math.Min(a.Right, b.Right), ay = Math.Min(a.Bottom, b.Bottom);
        int iw = ax - ix, ih = ay - iy;
        if (iw <= 0 || ih <= 0) return 0;
        double inter = (double)iw * ih;
        // This is the union area, so the function returns the intersection over union in the range
        // 0 to 1.
        double union = (double)a.Width * a.Height + (double)b.Width * b.Height - inter;
        return union <= 0 ? 0 : inter / union;
    }

    public class CropResult
    {
        public bool Success { get; init; }
        public Mat Image { get; init; } = null!;
        public string? Message { get; init; }
    }

    /// <summary>
    /// One card found on a scan, with where it sits on the page: Order is row-major reading order;
    /// Row/Col are the detected grid slot. Page holds which scan page the card came from.
    /// Corners are the four source points the warp was taken from, kept so the preview can show
    /// exactly what was found and let the user drag them to correct it.
    /// </summary>
    public class DetectedCard
    {
        public Mat Image { get; set; } = null!;
        public Rect Bounds { get; set; }
        public Point2f[] Corners { get; set; } = Array.Empty<Point2f>();
        public int Row { get; set; }
        public int Col { get; set; }
        public int Page { get; set; }
        public int Order { get; set; }
        /// <summary>The source page's image file on disk; empty when none.</summary>
        public string PageFilePath { get; set; } = "";
        public bool NeedsReview { get; set; }
    }

    /// <summary>Saves an image to the given path (path includes extension).</summary>
    public (int Width, int Height) Save(Mat image, string path, int quality = 92)
    {
        var p = new ImageEncodingParam(ImwriteFlags.JpegQuality, quality);
        Cv2.ImWrite(path, image, p);
        return (image.Width, image.Height);
    }
}
