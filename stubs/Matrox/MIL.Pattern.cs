// Replacement of Matrox MIL's pattern matching (Mpat, and Mmod run on an Mpat model), written for this project (MIL is not to be had).
// Normalized grey-level correlation, score = 100 * max(r, 0)^2 with r the Pearson correlation, searched coarse to fine over
// half-size pyramids of the model and of the search region only. Rotation is NOT searched: the angle settings
// (M_SEARCH_ANGLE_MODE, M_SEARCH_ANGLE_DELTA_NEG/POS) are accepted and ignored, only the model's own orientation is tried.
using System;
using System.Collections.Generic;
using System.Drawing;

// Stubs.csproj's <InternalsVisibleTo> property generates no attribute with this SDK (only the item form does); until it is
// changed to the item form, this grants the tests the access the project intends.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AOIKernel.Tests")]

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MmodAllocResult(MIL_ID SystemId, long ResultType, ref MIL_ID ModResultIdPtr)
        {
            ModResultIdPtr = MilObjects.Add(new MilPatResult());
        }

        /// <summary>
        /// The Mpat search of the given Mpat model over the whole target image (Mmod has no search region).
        /// </summary>
        public static void MmodFind(MIL_ID ModelContextId, MIL_ID TargetImageId, MIL_ID ModResultId)
        {
            MilBuf image = MilObjects.Buffer(TargetImageId);
            MilPatResult result = MilObjects.Get<MilPatResult>(ModResultId);
            result.Matches = MilObjects.Get<MilPatModel>(ModelContextId).Find(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        public static void MmodGetResult(MIL_ID ModResultId, long Index, long ResultType, double[] ResultArrayPtr)
        {
            MilObjects.Get<MilPatResult>(ModResultId).Fill(ResultType, ResultArrayPtr);
        }

        public static void MmodGetResult(MIL_ID ModResultId, long Index, long ResultType, ref MIL_INT ResultArrayPtr)
        {
            if (ResultType != M_NUMBER + M_TYPE_MIL_INT && ResultType != M_NUMBER)
                throw new ArgumentException("MIL: MmodGetResult type " + ResultType + " is not a count");
            ResultArrayPtr = MilObjects.Get<MilPatResult>(ModResultId).Matches.Count;
        }

        /// <summary>
        /// A model copying the SizeX x SizeY pixels at (OffX, OffY) of an 8-bit image; the source may be freed afterwards.
        /// </summary>
        public static void MpatAllocModel(MIL_ID SystemId, MIL_ID SrcImageBufId, long OffX, long OffY, long SizeX, long SizeY, long ModelType, ref MIL_ID PatModelIdPtr)
        {
            MilBuf src = MilObjects.Buffer(SrcImageBufId);
            Rectangle roi = new Rectangle((int)OffX, (int)OffY, (int)SizeX, (int)SizeY);
            if (roi.Width <= 0 || roi.Height <= 0 || !new Rectangle(0, 0, src.Width, src.Height).Contains(roi))
                throw new ArgumentOutOfRangeException("SizeX", "MIL: model " + roi + " is empty or outside the image " + src.Width + "x" + src.Height);
            PatModelIdPtr = MilObjects.Add(new MilPatModel(MilGray.Cut(src, roi)));
        }

        public static void MpatAllocResult(MIL_ID SystemId, long NbEntries, ref MIL_ID PatResultIdPtr)
        {
            PatResultIdPtr = MilObjects.Add(new MilPatResult());
        }

        public static void MpatFindModel(MIL_ID TargetImageBufId, MIL_ID PatModelId, MIL_ID PatResultId)
        {
            MilPatModel model = MilObjects.Get<MilPatModel>(PatModelId);
            MilBuf image = MilObjects.Buffer(TargetImageBufId);
            MilPatResult result = MilObjects.Get<MilPatResult>(PatResultId);
            Rectangle region = model.HasRegion ? model.Region : new Rectangle(0, 0, image.Width, image.Height);
            result.Matches = model.Find(image, region);
        }

        /// <summary>
        /// Frees a model or a result.
        /// </summary>
        public static void MpatFree(MIL_ID PatId)
        {
            object obj = MilObjects.Get<object>(PatId);
            if (!(obj is MilPatModel) && !(obj is MilPatResult))
                throw new ArgumentException("MIL: identifier " + PatId.Value + " is not a pattern model or result");
            MilObjects.Remove<object>(PatId);
        }

        public static long MpatGetNumber(MIL_ID PatResultId, long CountPtr)
        {
            return MilObjects.Get<MilPatResult>(PatResultId).Matches.Count;
        }

        public static void MpatGetResult(MIL_ID PatResultId, long ResultType, double[] ResultArrayPtr)
        {
            MilObjects.Get<MilPatResult>(PatResultId).Fill(ResultType, ResultArrayPtr);
        }

        /// <summary>
        /// The model's pyramid is built when it is allocated; this only checks the model.
        /// </summary>
        public static void MpatPreprocModel(MIL_ID TypicalImageBufId, MIL_ID PatModelId, long ControlFlag)
        {
            MilObjects.Get<MilPatModel>(PatModelId);
        }

        public static void MpatSetAcceptance(MIL_ID PatModelId, double AcceptanceThreshold)
        {
            MilObjects.Get<MilPatModel>(PatModelId).Acceptance = AcceptanceThreshold;
        }

        /// <summary>
        /// Ignored (no rotation search, see the file header).
        /// </summary>
        public static void MpatSetAngle(MIL_ID PatModelId, long ControlType, double ControlValue)
        {
            MilObjects.Get<MilPatModel>(PatModelId);
        }

        /// <summary>
        /// Ignored: certainty is only MIL's early exit, the search here always completes.
        /// </summary>
        public static void MpatSetCertainty(MIL_ID PatModelId, double CertaintyThreshold)
        {
            MilObjects.Get<MilPatModel>(PatModelId);
        }

        public static void MpatSetNumber(MIL_ID PatModelId, long Number)
        {
            MilObjects.Get<MilPatModel>(PatModelId).Number = Number;
        }

        public static void MpatSetPosition(MIL_ID PatModelId, long OffX, long OffY, long SizeX, long SizeY)
        {
            MilPatModel model = MilObjects.Get<MilPatModel>(PatModelId);
            model.Region = new Rectangle((int)OffX, (int)OffY, (int)SizeX, (int)SizeY);
            model.HasRegion = true;
        }

        /// <summary>
        /// M_MIN_SPACING_X/Y are kept; M_FAST_FIND and the angle settings are ignored.
        /// </summary>
        public static void MpatSetSearchParameter(MIL_ID PatModelId, long Parameter, double Value)
        {
            MilPatModel model = MilObjects.Get<MilPatModel>(PatModelId);
            if (Parameter == M_MIN_SPACING_X)
                model.SpacingX = Value;
            else if (Parameter == M_MIN_SPACING_Y)
                model.SpacingY = Value;
        }
    }

    /// <summary>
    /// One occurrence: centre position in target coordinates and score 0-100.
    /// </summary>
    internal struct MilPatMatch
    {
        public double X;
        public double Y;
        public double Score;
    }

    /// <summary>
    /// The occurrences of the last search, best first.
    /// </summary>
    internal sealed class MilPatResult
    {
        public List<MilPatMatch> Matches = new List<MilPatMatch>();

        public void Fill(long type, double[] values)
        {
            if (type != MIL.M_POSITION_X && type != MIL.M_POSITION_Y && type != MIL.M_SCORE)
                throw new ArgumentException("MIL: pattern result type " + type + " is not supported");
            for (int i = 0; i < Math.Min(values.Length, Matches.Count); i++)
                values[i] = type == MIL.M_POSITION_X ? Matches[i].X : (type == MIL.M_POSITION_Y ? Matches[i].Y : Matches[i].Score);
        }
    }

    /// <summary>
    /// A gray image in managed memory (one byte a pixel), used for models and search-region pyramids.
    /// </summary>
    internal sealed class MilGray
    {
        public readonly byte[] Px;
        public readonly int W;
        public readonly int H;

        public MilGray(int w, int h)
        {
            W = w;
            H = h;
            Px = new byte[w * h];
        }

        /// <summary>
        /// A copy of roi (inside buf) of a one-byte-a-pixel buffer.
        /// </summary>
        public static unsafe MilGray Cut(MilBuf buf, Rectangle roi)
        {
            if (buf.BytesPerPixel != 1)
                throw new ArgumentException("MIL: pattern matching needs an 8-bit image, not " + buf.Bits + "-bit");
            MilGray g = new MilGray(roi.Width, roi.Height);
            for (int y = 0; y < roi.Height; y++)
            {
                byte* row = buf.Row(roi.Y + y) + roi.X;
                for (int x = 0; x < roi.Width; x++)
                    g.Px[y * roi.Width + x] = row[x];
            }
            return g;
        }

        /// <summary>
        /// A copy of the w x h part at (x0, y0).
        /// </summary>
        public MilGray Crop(int x0, int y0, int w, int h)
        {
            MilGray g = new MilGray(w, h);
            for (int y = 0; y < g.H; y++)
                Array.Copy(Px, (y0 + y) * W + x0, g.Px, y * g.W, g.W);
            return g;
        }

        /// <summary>
        /// Half size (rounded down), pixel (x, y) the rounded mean of the 4x4 block from (2x-1, 2y-1), clamped at the
        /// borders. The overlapping blocks make the coarse image change little when the content moves by a pixel.
        /// </summary>
        public MilGray Half()
        {
            MilGray g = new MilGray(W / 2, H / 2);
            int[] rows = new int[g.W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < g.W; x++)
                {
                    int i = y * W + 2 * x;
                    rows[y * g.W + x] = Px[x > 0 ? i - 1 : i] + Px[i] + Px[i + 1] + Px[2 * x + 2 < W ? i + 2 : i + 1];
                }
            }
            for (int y = 0; y < g.H; y++)
            {
                int above = Math.Max(0, 2 * y - 1) * g.W, below = Math.Min(H - 1, 2 * y + 2) * g.W, i = 2 * y * g.W;
                for (int x = 0; x < g.W; x++)
                    g.Px[y * g.W + x] = (byte)((rows[above + x] + rows[i + x] + rows[i + g.W + x] + rows[below + x] + 8) >> 4);
            }
            return g;
        }

        /// <summary>
        /// Pearson correlation of the w x h window of this image at (x0, y0) with the top-left w x h of m; 0 when either is flat.
        /// </summary>
        public unsafe double Correlate(int x0, int y0, MilGray m, int w, int h)
        {
            long sa = 0, saa = 0, sm = 0, smm = 0, sam = 0;
            fixed (byte* pa = Px, pm = m.Px)
            {
                for (int y = 0; y < h; y++)
                {
                    byte* a = pa + (y0 + y) * W + x0;
                    byte* b = pm + y * m.W;
                    int ra = 0, raa = 0, rm = 0, rmm = 0, ram = 0;
                    for (int x = 0; x < w; x++)
                    {
                        int u = a[x], v = b[x];
                        ra += u;
                        raa += u * u;
                        rm += v;
                        rmm += v * v;
                        ram += u * v;
                    }
                    sa += ra;
                    saa += raa;
                    sm += rm;
                    smm += rmm;
                    sam += ram;
                }
            }
            long n = (long)w * h;
            return Pearson(n, sa, saa, sm, n * smm - sm * sm, sam);
        }

        /// <summary>
        /// r from the sums of a, a², m, a·m and n·Σm² − (Σm)²; 0 when either side is flat.
        /// </summary>
        public static double Pearson(long n, long sa, long saa, long sm, long var_m, long sam)
        {
            long var_a = n * saa - sa * sa;
            if (var_a <= 0 || var_m <= 0)
                return 0;
            return (n * sam - sa * sm) / Math.Sqrt((double)var_a * var_m);
        }
    }

    /// <summary>
    /// An Mpat model: copied pixels, their pyramid and the search settings.
    /// The search runs exhaustively at one coarse pyramid level and refines each peak level by level down to full
    /// resolution. A level is used only if the model looks alike there whatever the phase of the blocks (a model of
    /// fine detail is searched at a finer level), and only as coarse as the exhaustive search's budget needs.
    /// </summary>
    internal sealed class MilPatModel
    {
        /// <summary>Smallest model side allowed at a coarse level.</summary>
        private const int MinCoarseSide = 8;
        /// <summary>Least r between a coarse model and the same model cut half a block off, for the level to be used.</summary>
        private const double MinStability = 0.6;
        /// <summary>Inner-loop steps the exhaustive search may take before a coarser level is used.</summary>
        private const double CoarseBudget = 2e7;
        /// <summary>A coarse peak needs r at least (accepted r) x (level stability) less this.</summary>
        private const double CoarseMargin = 0.15;
        /// <summary>Most coarse peaks refined.</summary>
        private const int MaxCandidates = 500;
        /// <summary>How far (px of the finer level) a peak's refinement looks around twice its coarser position; 3 rather
        /// than 2 lets a model of fine repeated detail still find its true place.</summary>
        private const int RefineReach = 3;

        /// <summary>
        /// The model at one pyramid level. Coarse levels leave out a one-pixel border, whose pixels mix in what lies
        /// around an occurrence.
        /// </summary>
        private sealed class Level
        {
            public readonly int W;
            public readonly int H;
            public readonly int Border;
            public readonly MilGray Core;
            /// <summary>Σ and n·Σv² − (Σv)² of Core.</summary>
            public readonly long Sum;
            public readonly long Var;
            /// <summary>r between this level and the model cut half a block off, both at this level.</summary>
            public double Stability = 1;

            public Level(MilGray g, int border)
            {
                W = g.W;
                H = g.H;
                Border = border;
                Core = border == 0 ? g : g.Crop(border, border, g.W - 2 * border, g.H - 2 * border);
                long ss = 0;
                foreach (byte v in Core.Px)
                {
                    Sum += v;
                    ss += v * v;
                }
                Var = (long)Core.W * Core.H * ss - Sum * Sum;
            }
        }

        private readonly List<Level> m_levels = new List<Level>();

        public double Acceptance = 70;
        public long Number = 1;
        /// <summary>Minimum spacing of two occurrences; negative means half the model size.</summary>
        public double SpacingX = -1;
        public double SpacingY = -1;
        public Rectangle Region;
        public bool HasRegion;

        public MilPatModel(MilGray pixels)
        {
            m_levels.Add(new Level(pixels, 0));
            MilGray g = pixels;
            for (int k = 1; Math.Min(pixels.W, pixels.H) >> k >= MinCoarseSide; k++)
            {
                g = g.Half();
                Level level = new Level(g, 1);
                int h = 1 << (k - 1);
                MilGray shifted = pixels.Crop(h, h, pixels.W - h, pixels.H - h);
                for (int i = 0; i < k; i++)
                    shifted = shifted.Half();
                shifted = shifted.Crop(1, 1, shifted.W - 2, shifted.H - 2);
                level.Stability = level.Core.Correlate(0, 0, shifted, Math.Min(level.Core.W, shifted.W), Math.Min(level.Core.H, shifted.H));
                if (level.Stability < MinStability)
                    break;
                m_levels.Add(level);
            }
        }

        public int Width
        {
            get { return m_levels[0].W; }
        }

        public int Height
        {
            get { return m_levels[0].H; }
        }

        /// <summary>
        /// Every occurrence whose whole model lies in region ∩ image and scores at least the acceptance, best first,
        /// at least the minimum spacing apart, at most Number of them. Reads no pixel outside the region.
        /// </summary>
        public List<MilPatMatch> Find(MilBuf image, Rectangle region)
        {
            List<MilPatMatch> found = new List<MilPatMatch>();
            region.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (region.Width < Width || region.Height < Height || m_levels[0].Var <= 0)
                return found;

            List<MilGray> pyramid = new List<MilGray>();
            pyramid.Add(MilGray.Cut(image, region));
            int top = 0;
            while (top + 1 < m_levels.Count && CoarseCost(pyramid[top], m_levels[top]) > CoarseBudget)
            {
                pyramid.Add(pyramid[top].Half());
                top++;
            }

            double accept_r = Math.Sqrt(Math.Max(0, Acceptance) / 100);
            List<Candidate> candidates = CoarsePeaks(pyramid[top], m_levels[top], accept_r * m_levels[top].Stability - CoarseMargin);

            // Refine each peak level by level in a window reaching RefineReach px around it.
            List<Candidate> refined = new List<Candidate>();
            foreach (Candidate c in candidates)
            {
                Candidate best = c;
                for (int k = top - 1; k >= 0; k--)
                {
                    MilGray area = pyramid[k];
                    Level model = m_levels[k];
                    int cx = 2 * best.X, cy = 2 * best.Y, b = model.Border;
                    best.R = double.MinValue;
                    for (int y = Math.Max(0, cy - RefineReach); y <= Math.Min(area.H - model.H, cy + RefineReach); y++)
                    {
                        for (int x = Math.Max(0, cx - RefineReach); x <= Math.Min(area.W - model.W, cx + RefineReach); x++)
                        {
                            double r = area.Correlate(x + b, y + b, model.Core, model.Core.W, model.Core.H);
                            if (r > best.R)
                                best = new Candidate(x, y, r);
                        }
                    }
                }
                if (best.R > 0 && 100 * best.R * best.R >= Acceptance)
                    refined.Add(best);
            }
            refined.Sort(Candidate.BestFirst);

            // Non-maximum suppression: an occurrence closer than the spacing in both X and Y to a better one is dropped.
            double sx = Math.Max(1, SpacingX < 0 ? Width / 2 : SpacingX);
            double sy = Math.Max(1, SpacingY < 0 ? Height / 2 : SpacingY);
            List<Candidate> kept = new List<Candidate>();
            foreach (Candidate c in refined)
            {
                if (kept.Count >= Number)
                    break;
                if (kept.Exists(k => Math.Abs(k.X - c.X) < sx && Math.Abs(k.Y - c.Y) < sy))
                    continue;
                kept.Add(c);
                found.Add(new MilPatMatch { X = region.X + c.X + Width / 2, Y = region.Y + c.Y + Height / 2, Score = 100 * c.R * c.R });
            }
            return found;
        }

        private static double CoarseCost(MilGray area, Level model)
        {
            return (double)(area.W - model.W + 1) * (area.H - model.H + 1) * model.Core.W * model.Core.H;
        }

        /// <summary>
        /// Exhaustive search of a level (window sums from integral images): the local maxima (3x3) with r at least
        /// min_r and above 0, best first, at most MaxCandidates.
        /// </summary>
        private static unsafe List<Candidate> CoarsePeaks(MilGray area, Level level, double min_r)
        {
            MilGray model = level.Core;
            int b = level.Border;
            int iw = area.W + 1;
            long[] sum = new long[iw * (area.H + 1)];
            long[] sq = new long[sum.Length];
            for (int y = 0; y < area.H; y++)
            {
                long rs = 0, rq = 0;
                for (int x = 0; x < area.W; x++)
                {
                    int v = area.Px[y * area.W + x];
                    rs += v;
                    rq += v * v;
                    sum[(y + 1) * iw + x + 1] = sum[y * iw + x + 1] + rs;
                    sq[(y + 1) * iw + x + 1] = sq[y * iw + x + 1] + rq;
                }
            }

            int nx = area.W - level.W + 1, ny = area.H - level.H + 1;
            long n = (long)model.W * model.H;
            double[] map = new double[nx * ny];
            fixed (byte* pa = area.Px, pm = model.Px)
            {
                for (int y0 = 0; y0 < ny; y0++)
                {
                    for (int x0 = 0; x0 < nx; x0++)
                    {
                        long sam = 0;
                        for (int y = 0; y < model.H; y++)
                        {
                            byte* a = pa + (y0 + b + y) * area.W + x0 + b;
                            byte* m = pm + y * model.W;
                            byte* end = m + model.W;
                            int row = 0;
                            // Unrolled: about three times faster on Mono.
                            for (; m + 4 <= end; a += 4, m += 4)
                                row += a[0] * m[0] + a[1] * m[1] + a[2] * m[2] + a[3] * m[3];
                            for (; m < end; a++, m++)
                                row += *a * *m;
                            sam += row;
                        }
                        int i0 = (y0 + b) * iw + x0 + b, i1 = i0 + model.H * iw;
                        long sa = sum[i1 + model.W] - sum[i1] - sum[i0 + model.W] + sum[i0];
                        long saa = sq[i1 + model.W] - sq[i1] - sq[i0 + model.W] + sq[i0];
                        map[y0 * nx + x0] = MilGray.Pearson(n, sa, saa, level.Sum, level.Var, sam);
                    }
                }
            }

            List<Candidate> list = new List<Candidate>();
            for (int y = 0; y < ny; y++)
            {
                for (int x = 0; x < nx; x++)
                {
                    double r = map[y * nx + x];
                    if (r > 0 && r >= min_r && IsLocalMax(map, nx, ny, x, y))
                        list.Add(new Candidate(x, y, r));
                }
            }
            list.Sort(Candidate.BestFirst);
            if (list.Count > MaxCandidates)
                list.RemoveRange(MaxCandidates, list.Count - MaxCandidates);
            return list;
        }

        /// <summary>
        /// True when no 8-neighbour is higher and no equal one comes earlier in raster order (one peak per plateau).
        /// </summary>
        private static bool IsLocalMax(double[] map, int nx, int ny, int x, int y)
        {
            double r = map[y * nx + x];
            for (int j = Math.Max(0, y - 1); j <= Math.Min(ny - 1, y + 1); j++)
            {
                for (int i = Math.Max(0, x - 1); i <= Math.Min(nx - 1, x + 1); i++)
                {
                    double o = map[j * nx + i];
                    if (o > r || (o == r && j * nx + i < y * nx + x))
                        return false;
                }
            }
            return true;
        }

        private struct Candidate
        {
            public readonly int X;
            public readonly int Y;
            public double R;

            public Candidate(int x, int y, double r)
            {
                X = x;
                Y = y;
                R = r;
            }

            /// <summary>
            /// Higher r first; ties in raster order so that results are deterministic.
            /// </summary>
            public static int BestFirst(Candidate a, Candidate b)
            {
                int c = b.R.CompareTo(a.R);
                if (c == 0)
                    c = a.Y.CompareTo(b.Y);
                return c != 0 ? c : a.X.CompareTo(b.X);
            }
        }
    }
}
