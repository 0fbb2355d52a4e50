// Replacement of Matrox MIL's blob result, written for this project (MIL is not to be had).
// Blobs are the 8-connected components of the non-zero pixels, found as runs joined with union-find;
// holes are the 4-connected background components that do not reach the image border.
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed unsafe class MilBlobResult
    {
        // Neighbour directions, clockwise on screen (y down): E, SE, S, SW, W, NW, N, NE.
        private static readonly int[] s_dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] s_dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

        /// <summary>Number of blobs; blob b has label b + 1, labels follow the raster order of each blob's first pixel.</summary>
        public int Count;
        /// <summary>Runs of all blobs, grouped by blob in raster order: blob b owns runs RunStart[b] .. RunStart[b + 1] - 1.</summary>
        public int[] RunStart = new int[1];
        public int[] RunY = new int[0];
        public int[] RunX0 = new int[0];
        public int[] RunX1 = new int[0];

        private double[] m_area, m_cog_x, m_cog_y, m_compactness, m_feret_min, m_feret_elongation;
        private double[] m_box_x_min, m_box_y_min, m_box_x_max, m_box_y_max, m_labels;
        private List<int>[] m_chains;

        /// <summary>
        /// The values of one feature, one per blob in label order.
        /// </summary>
        public double[] Feature(long feature)
        {
            switch (feature)
            {
                case MIL.M_LABEL_VALUE: return m_labels;
                case MIL.M_AREA: return m_area;
                case MIL.M_CENTER_OF_GRAVITY_X: return m_cog_x;
                case MIL.M_CENTER_OF_GRAVITY_Y: return m_cog_y;
                case MIL.M_COMPACTNESS: return m_compactness;
                case MIL.M_FERET_MIN_DIAMETER: return m_feret_min;
                case MIL.M_FERET_ELONGATION: return m_feret_elongation;
                case MIL.M_BOX_X_MIN: return m_box_x_min;
                case MIL.M_BOX_Y_MIN: return m_box_y_min;
                case MIL.M_BOX_X_MAX: return m_box_x_max;
                case MIL.M_BOX_Y_MAX: return m_box_y_max;
                default: throw new ArgumentException("MIL: blob feature " + feature + " is not supported");
            }
        }

        public int Index(long label)
        {
            if (label < 1 || label > Count)
                throw new ArgumentOutOfRangeException("label", "MIL: no blob with label " + label);
            return (int)label - 1;
        }

        /// <summary>
        /// The chains of one blob as (x, y, type) triples.
        /// </summary>
        public int[] Chain(long label)
        {
            int b = Index(label);
            if (m_chains == null)
                throw new InvalidOperationException("MIL: M_CHAINS was not selected");
            return m_chains[b].ToArray();
        }

        public void Calculate(MilBuf img, bool chains)
        {
            int[] row_start, rx0, rx1;
            int[] ry = FindRuns(img, out row_start, out rx0, out rx1);
            int h = img.Height;

            // Join 8-connected runs of adjacent rows. Each joined pair also gives the vertical pixel
            // pairs it shares and the 2x2 staircase corners between them, for the perimeter.
            int n = ry.Length;
            int[] parent = new int[n];
            int[] shared = new int[n];
            int[] stairs = new int[n];
            for (int i = 0; i < n; i++)
                parent[i] = i;
            for (int y = 1; y < h; y++)
            {
                int i = row_start[y - 1], j = row_start[y];
                while (i < row_start[y] && j < row_start[y + 1])
                {
                    int a0 = rx0[i], a1 = rx1[i], b0 = rx0[j], b1 = rx1[j];
                    if (a1 + 1 < b0)
                    {
                        i++;
                        continue;
                    }
                    if (b1 + 1 < a0)
                    {
                        j++;
                        continue;
                    }
                    Union(parent, i, j);
                    shared[j] += Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0) + 1);
                    stairs[j] += Stairs(a0, a1, b0, b1);
                    if (a1 < b1)
                        i++;
                    else
                        j++;
                }
            }

            int[] label = new int[n];
            int[] root_label = new int[n];
            Count = 0;
            for (int r = 0; r < n; r++)
            {
                int root = Find(parent, r);
                if (root_label[root] == 0)
                    root_label[root] = ++Count;
                label[r] = root_label[root];
            }

            // Group the runs by blob, keeping the raster order inside each blob.
            RunStart = new int[Count + 1];
            for (int r = 0; r < n; r++)
                RunStart[label[r]]++;
            for (int b = 0; b < Count; b++)
                RunStart[b + 1] += RunStart[b];
            int[] next = new int[Count];
            Array.Copy(RunStart, next, Count);
            RunY = new int[n];
            RunX0 = new int[n];
            RunX1 = new int[n];
            int[] run_shared = new int[n], run_stairs = new int[n];
            for (int r = 0; r < n; r++)
            {
                int k = next[label[r] - 1]++;
                RunY[k] = ry[r];
                RunX0[k] = rx0[r];
                RunX1[k] = rx1[r];
                run_shared[k] = shared[r];
                run_stairs[k] = stairs[r];
            }

            Measure(run_shared, run_stairs);
            m_chains = null;
            if (chains)
                TraceChains(img, label, rx0, rx1, row_start);
        }

        /// <summary>
        /// The runs of non-zero pixels in raster order; runs of row y are row_start[y] .. row_start[y + 1] - 1.
        /// </summary>
        private static int[] FindRuns(MilBuf img, out int[] row_start, out int[] rx0, out int[] rx1)
        {
            int w = img.Width, h = img.Height;
            List<int> ry = new List<int>(), x0 = new List<int>(), x1 = new List<int>();
            byte[] line = new byte[w];
            row_start = new int[h + 1];
            fixed (byte* line_ptr = line)
            {
                for (int y = 0; y < h; y++)
                {
                    row_start[y] = ry.Count;
                    byte* p = img.Row(y);
                    if (img.Bits > 8)
                    {
                        for (int x = 0; x < w; x++)
                            line[x] = (byte)(img.Get(x, y) != 0 ? 1 : 0);
                        p = line_ptr;
                    }
                    int i = 0;
                    while (i < w)
                    {
                        // Masks are mostly empty: skip eight zero pixels at a time.
                        if (i + 8 <= w && *(ulong*)(p + i) == 0)
                            i += 8;
                        else if (p[i] == 0)
                            i++;
                        else
                        {
                            ry.Add(y);
                            x0.Add(i);
                            while (i < w && p[i] != 0)
                                i++;
                            x1.Add(i - 1);
                        }
                    }
                }
            }
            row_start[h] = ry.Count;
            rx0 = x0.ToArray();
            rx1 = x1.ToArray();
            return ry.ToArray();
        }

        private static bool IsSet(MilBuf img, int x, int y)
        {
            if (x < 0 || y < 0 || x >= img.Width || y >= img.Height)
                return false;
            return img.Bits <= 8 ? img.Row(y)[x] != 0 : img.Get(x, y) != 0;
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            a = Find(parent, a);
            b = Find(parent, b);
            if (a < b)
                parent[b] = a;
            else
                parent[a] = b;
        }

        /// <summary>
        /// Staircase steps in the 2x2 windows between upper run [a0,a1] and lower run [b0,b1]:
        /// a window with three blob pixels counts one, a window with two diagonal blob pixels counts two.
        /// </summary>
        private static int Stairs(int a0, int a1, int b0, int b1)
        {
            int s = 0;
            if (a0 <= b1 && b1 + 1 <= a1) s++;
            if (a0 <= b0 - 1 && b0 <= a1) s++;
            if (b0 <= a1 && a1 + 1 <= b1) s++;
            if (b0 <= a0 - 1 && a0 <= b1) s++;
            if (b0 == a1 + 1) s += 2;
            if (b1 == a0 - 1) s += 2;
            return s;
        }

        /// <summary>
        /// Area, centre of gravity, box, compactness and Feret features of every blob.
        /// The perimeter counts pixel edges on all borders, a staircase step (two edges) counting sqrt(2).
        /// </summary>
        private void Measure(int[] run_shared, int[] run_stairs)
        {
            m_labels = new double[Count];
            m_area = new double[Count];
            m_cog_x = new double[Count];
            m_cog_y = new double[Count];
            m_compactness = new double[Count];
            m_feret_min = new double[Count];
            m_feret_elongation = new double[Count];
            m_box_x_min = new double[Count];
            m_box_y_min = new double[Count];
            m_box_x_max = new double[Count];
            m_box_y_max = new double[Count];
            for (int b = 0; b < Count; b++)
            {
                long area = 0, sum_x2 = 0, sum_y = 0, edges = 0, stairs = 0;
                int x_min = int.MaxValue, x_max = int.MinValue;
                for (int r = RunStart[b]; r < RunStart[b + 1]; r++)
                {
                    int len = RunX1[r] - RunX0[r] + 1;
                    area += len;
                    sum_x2 += (long)(RunX0[r] + RunX1[r]) * len;
                    sum_y += (long)RunY[r] * len;
                    edges += 2 * len + 2 - 2L * run_shared[r];
                    stairs += run_stairs[r];
                    x_min = Math.Min(x_min, RunX0[r]);
                    x_max = Math.Max(x_max, RunX1[r]);
                }
                double perimeter = edges - (2 - Math.Sqrt(2)) * stairs;
                m_labels[b] = b + 1;
                m_area[b] = area;
                m_cog_x[b] = sum_x2 / (2.0 * area);
                m_cog_y[b] = (double)sum_y / area;
                m_compactness[b] = perimeter * perimeter / (4 * Math.PI * area);
                m_box_x_min[b] = x_min;
                m_box_x_max[b] = x_max;
                m_box_y_min[b] = RunY[RunStart[b]];
                m_box_y_max[b] = RunY[RunStart[b + 1] - 1];
                Feret(b);
            }
        }

        /// <summary>
        /// Minimum Feret diameter and elongation from the convex hull of the pixel corners: the narrowest
        /// caliper lies along a hull edge; elongation is the extent along that edge over the width.
        /// </summary>
        private void Feret(int b)
        {
            // A blob's rows are contiguous. Corner level k (y = k - 0.5) touches rows k - 1 and k; doubled
            // coordinates keep the corners integral, and the outermost corners of each level come in y, then x order.
            int y0 = RunY[RunStart[b]], rows = RunY[RunStart[b + 1] - 1] - y0 + 1;
            int[] left = new int[rows], right = new int[rows];
            for (int i = 0; i < rows; i++)
            {
                left[i] = int.MaxValue;
                right[i] = int.MinValue;
            }
            for (int r = RunStart[b]; r < RunStart[b + 1]; r++)
            {
                int i = RunY[r] - y0;
                left[i] = Math.Min(left[i], RunX0[r]);
                right[i] = Math.Max(right[i], RunX1[r]);
            }
            long[] pts = new long[2 * (rows + 1)];
            for (int k = 0; k <= rows; k++)
            {
                int l = Math.Min(k > 0 ? left[k - 1] : int.MaxValue, k < rows ? left[k] : int.MaxValue);
                int r = Math.Max(k > 0 ? right[k - 1] : int.MinValue, k < rows ? right[k] : int.MinValue);
                pts[2 * k] = Pack(2 * (y0 + k) - 1, 2 * l - 1);
                pts[2 * k + 1] = Pack(2 * (y0 + k) - 1, 2 * r + 1);
            }
            long[] hull = ConvexHull(pts);
            double best_width = double.MaxValue, best_length = 0;
            for (int i = 0; i < hull.Length; i++)
            {
                long p = hull[i], q = hull[(i + 1) % hull.Length];
                double ex = Lo(q) - Lo(p), ey = Hi(q) - Hi(p), len = Math.Sqrt(ex * ex + ey * ey);
                double width = 0, lo = double.MaxValue, hi = double.MinValue;
                foreach (long c in hull)
                {
                    double cx = Lo(c) - Lo(p), cy = Hi(c) - Hi(p);
                    width = Math.Max(width, Math.Abs(ex * cy - ey * cx) / len);
                    double along = (ex * cx + ey * cy) / len;
                    lo = Math.Min(lo, along);
                    hi = Math.Max(hi, along);
                }
                if (width < best_width)
                {
                    best_width = width;
                    best_length = hi - lo;
                }
            }
            m_feret_min[b] = best_width / 2;
            m_feret_elongation[b] = best_length / best_width;
        }

        /// <summary>
        /// Packs two coordinates so that the order of the longs is the order by hi, then lo.
        /// </summary>
        private static long Pack(int hi, int lo)
        {
            return ((long)hi << 32) | ((uint)lo ^ 0x80000000u);
        }

        private static long Hi(long p)
        {
            return p >> 32;
        }

        private static long Lo(long p)
        {
            return (int)((uint)p ^ 0x80000000u);
        }

        private static long Cross(long o, long a, long b)
        {
            return (Hi(a) - Hi(o)) * (Lo(b) - Lo(o)) - (Lo(a) - Lo(o)) * (Hi(b) - Hi(o));
        }

        /// <summary>
        /// Andrew's monotone chain over points already in packed order.
        /// </summary>
        private static long[] ConvexHull(long[] pts)
        {
            long[] hull = new long[2 * pts.Length];
            int k = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                while (k >= 2 && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0)
                    k--;
                hull[k++] = pts[i];
            }
            for (int i = pts.Length - 2, lower = k + 1; i >= 0; i--)
            {
                while (k >= lower && Cross(hull[k - 2], hull[k - 1], pts[i]) <= 0)
                    k--;
                hull[k++] = pts[i];
            }
            Array.Resize(ref hull, k - 1);
            return hull;
        }

        /// <summary>
        /// Outer chain of every blob, then each hole (a 4-connected background component off the image
        /// border) on the blob that encloses it, in raster order of the hole's first pixel.
        /// </summary>
        private void TraceChains(MilBuf img, int[] label, int[] rx0, int[] rx1, int[] row_start)
        {
            m_chains = new List<int>[Count];
            int[] holes = new int[Count];
            for (int b = 0; b < Count; b++)
            {
                m_chains[b] = new List<int>();
                Trace(img, RunX0[RunStart[b]], RunY[RunStart[b]], 4, 0, m_chains[b]);
            }

            // Background runs: the gaps between blob runs; left_fg is the blob run to the left, or -1.
            int w = img.Width, h = img.Height;
            List<int> gy_list = new List<int>(), gx0_list = new List<int>(), gx1_list = new List<int>(), left_list = new List<int>();
            int[] gap_start = new int[h + 1];
            for (int y = 0; y < h; y++)
            {
                gap_start[y] = gy_list.Count;
                int x = 0, left = -1;
                for (int r = row_start[y]; r <= row_start[y + 1]; r++)
                {
                    int end = r < row_start[y + 1] ? rx0[r] : w;
                    if (end > x)
                    {
                        gy_list.Add(y);
                        gx0_list.Add(x);
                        gx1_list.Add(end - 1);
                        left_list.Add(left);
                    }
                    if (r < row_start[y + 1])
                    {
                        x = rx1[r] + 1;
                        left = r;
                    }
                }
            }
            gap_start[h] = gy_list.Count;

            int[] gy = gy_list.ToArray(), gx0 = gx0_list.ToArray(), gx1 = gx1_list.ToArray(), left_fg = left_list.ToArray();
            int n = gy.Length;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
                parent[i] = i;
            for (int y = 1; y < h; y++)
            {
                int i = gap_start[y - 1], j = gap_start[y];
                while (i < gap_start[y] && j < gap_start[y + 1])
                {
                    if (gx1[i] < gx0[j])
                        i++;
                    else if (gx1[j] < gx0[i])
                        j++;
                    else
                    {
                        Union(parent, i, j);
                        if (gx1[i] < gx1[j])
                            i++;
                        else
                            j++;
                    }
                }
            }
            bool[] open = new bool[n];
            for (int g = 0; g < n; g++)
            {
                if (gy[g] == 0 || gy[g] == h - 1 || gx0[g] == 0 || gx1[g] == w - 1)
                    open[Find(parent, g)] = true;
            }
            for (int g = 0; g < n; g++)
            {
                int root = Find(parent, g);
                if (open[root])
                    continue;
                // First pixel of a hole: the pixel above it and the run to its left belong to the enclosing blob.
                open[root] = true;
                int b = label[left_fg[g]] - 1;
                Trace(img, gx0[g], gy[g] - 1, 2, ++holes[b], m_chains[b]);
            }
        }

        /// <summary>
        /// Border following (Suzuki-Abe) from blob pixel (sx, sy) whose neighbour in direction back is the
        /// background of this border. Scanning clockwise keeps the blob on the right: outer chains run
        /// clockwise on screen, hole chains counter-clockwise. Appends (x, y, type) per point; the first point is not repeated.
        /// </summary>
        private static void Trace(MilBuf img, int sx, int sy, int back, int type, List<int> chain)
        {
            chain.Add(sx);
            chain.Add(sy);
            chain.Add(type);
            int last = -1;
            for (int k = 1; k < 8 && last < 0; k++)
            {
                int d = (back - k + 8) & 7;
                if (IsSet(img, sx + s_dx[d], sy + s_dy[d]))
                    last = d;
            }
            if (last < 0)
                return;
            int lx = sx + s_dx[last], ly = sy + s_dy[last];
            int cx = sx, cy = sy, from = last;
            while (true)
            {
                int d = from, nx = 0, ny = 0;
                for (int k = 1; k <= 8; k++)
                {
                    d = (from + k) & 7;
                    nx = cx + s_dx[d];
                    ny = cy + s_dy[d];
                    if (IsSet(img, nx, ny))
                        break;
                }
                if (nx == sx && ny == sy && cx == lx && cy == ly)
                    return;
                chain.Add(nx);
                chain.Add(ny);
                chain.Add(type);
                cx = nx;
                cy = ny;
                from = (d + 4) & 7;
            }
        }
    }
}
