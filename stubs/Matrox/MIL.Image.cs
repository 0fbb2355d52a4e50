// Replacement of Matrox MIL's image processing (Mim* except MimFlip), written for this project (MIL is not to be had).
// Operations work on the common area of their buffers; the destination may be a source.
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        /// <summary>
        /// Element-wise M_OR, M_AND, M_SUB, M_MULT (clamped with M_SATURATION, else wrapped) and M_NOT
        /// (max - v; the second source is M_NULL).
        /// </summary>
        public static unsafe void MimArith(MIL_ID Src1ImageBufId, MIL_ID Src2ImageBufId, MIL_ID DestImageBufId, long Operation)
        {
            bool sat = (Operation & M_SATURATION) != 0;
            long op = Operation & ~M_SATURATION;
            // Any other operation, such as M_ADD, throws ArgumentException here, whereas MIL's
            // MimArith accepts a wider set of arithmetic operations.
            if (op != M_OR && op != M_AND && op != M_SUB && op != M_MULT && op != M_NOT)
                throw new ArgumentException("MIL: unsupported arithmetic " + Operation);
            MilBuf a = MilObjects.Buffer(Src1ImageBufId);
            MilBuf b = op == M_NOT ? a : MilObjects.Buffer(Src2ImageBufId);
            MilBuf d = MilObjects.Buffer(DestImageBufId);
            int w = Math.Min(a.Width, Math.Min(b.Width, d.Width));
            int h = Math.Min(a.Height, Math.Min(b.Height, d.Height));
            int max = d.MaxValue;
            bool bytes = a.Bits == d.Bits && b.Bits == d.Bits && d.BytesPerPixel == 1;
            for (int y = 0; y < h; y++)
            {
                byte* pa = a.Row(y), pb = b.Row(y), pd = d.Row(y);
                for (int x = 0; x < w; x++)
                {
                    int va = bytes ? pa[x] : a.Get(x, y);
                    int vb = bytes ? pb[x] : b.Get(x, y);
                    long v;
                    if (op == M_OR)
                        v = va | vb;
                    else if (op == M_AND)
                        v = va & vb;
                    else if (op == M_NOT)
                        v = max - va;
                    else
                    {
                        v = op == M_SUB ? (long)va - vb : (long)va * vb;
                        v = sat ? Math.Max(0, Math.Min(max, v)) : v & max;
                    }
                    if (bytes)
                        pd[x] = (byte)v;
                    else
                        d.Set(x, y, v);
                }
            }
        }

        /// <summary>
        /// dst = max value where the condition holds, else 0. Conditions M_GREATER/M_LESS (strict) and
        /// M_GREATER_OR_EQUAL/M_LESS_OR_EQUAL, bare or with M_FIXED; M_COMPOSITE_MIN_FIXED is "src > CondLow".
        /// M_BIMODAL finds the Otsu threshold t, writes src > t when dst is given, and returns t.
        /// Returns the threshold used.
        /// </summary>
        public static unsafe long MimBinarize(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long Condition, double CondLow, double CondHigh)
        {
            MilBuf src = MilObjects.Buffer(SrcImageBufId);
            long cond = Condition;
            if (cond == M_BIMODAL)
            {
                CondLow = Otsu(src);
                cond = M_GREATER;
            }
            else if (cond == M_COMPOSITE_MIN_FIXED)
                cond = M_GREATER;
            else if (cond > M_FIXED)
                cond -= M_FIXED;
            long lo, hi;
            // Only the four single-threshold conditions are handled here: M_IN_RANGE, M_OUT_RANGE,
            // M_EQUAL and M_NOT_EQUAL, which MIL accepts, reach the default case and throw, and
            // CondHigh is never read.
            switch (cond)
            {
                case M_GREATER: lo = (long)Math.Floor(CondLow) + 1; hi = long.MaxValue; break;
                case M_GREATER_OR_EQUAL: lo = (long)Math.Ceiling(CondLow); hi = long.MaxValue; break;
                case M_LESS: lo = long.MinValue; hi = (long)Math.Ceiling(CondLow) - 1; break;
                case M_LESS_OR_EQUAL: lo = long.MinValue; hi = (long)Math.Floor(CondLow); break;
                default: throw new ArgumentException("MIL: unsupported binarize condition " + Condition);
            }
            if (DestImageBufId != M_NULL)
            {
                MilBuf dst = MilObjects.Buffer(DestImageBufId);
                int w = Math.Min(src.Width, dst.Width), h = Math.Min(src.Height, dst.Height);
                for (int y = 0; y < h; y++)
                {
                    byte* s = src.Row(y), d = dst.Row(y);
                    for (int x = 0; x < w; x++)
                    {
                        int v = src.Bits == 16 ? ((ushort*)s)[x] : (src.Bits == 24 ? src.Get(x, y) : s[x]);
                        bool on = v >= lo && v <= hi;
                        if (dst.BytesPerPixel == 1)
                            d[x] = (byte)(on ? dst.MaxValue : 0);
                        else
                            dst.Set(x, y, on ? dst.MaxValue : 0);
                    }
                }
            }
            return (long)CondLow;
        }

        /// <summary>
        /// The Otsu threshold: classes v &lt;= t and v &gt; t with the largest between-class variance.
        /// </summary>
        private static int Otsu(MilBuf src)
        {
            long[] hist = new long[src.MaxValue + 1];
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    hist[src.Get(x, y)]++;
            double total = (double)src.Width * src.Height, sumAll = 0;
            for (int i = 0; i < hist.Length; i++)
                sumAll += (double)i * hist[i];
            double n0 = 0, sum0 = 0, best = -1;
            int t = 0;
            for (int i = 0; i < hist.Length - 1; i++)
            {
                n0 += hist[i];
                sum0 += (double)i * hist[i];
                if (n0 == 0 || n0 == total)
                    continue;
                double m0 = sum0 / n0, m1 = (sumAll - sum0) / (total - n0);
                double between = n0 * (total - n0) * (m0 - m1) * (m0 - m1);
                if (between > best)
                {
                    best = between;
                    t = i;
                }
            }
            return t;
        }

        /// <summary>
        /// A statistics result (M_STAT_LIST) holding sum, mean, min and max.
        /// </summary>
        public static void MimAllocResult(MIL_ID SystemId, long NumberOfResultElement, long ResultType, ref MIL_ID ImResultIdPtr)
        {
            if (ResultType != M_STAT_LIST)
                throw new ArgumentException("MIL: unsupported result type " + ResultType);
            ImResultIdPtr = MilObjects.Add(new MilStatResult());
        }

        public static void MimFree(MIL_ID ImResultId)
        {
            MilObjects.Remove<MilStatResult>(ImResultId);
        }

        /// <summary>
        /// Sum, mean, min and max of the source; with Condition M_STAT_LIST only where the mask buffer
        /// passed as CondLow is non-zero (common area). No pixel counted gives all zeros.
        /// </summary>
        public static unsafe void MimStat(MIL_ID SrcImageBufId, MIL_ID StatResultId, long StatType, long Condition, MIL_ID CondLow, long CondHigh)
        {
            MilBuf src = MilObjects.Buffer(SrcImageBufId);
            MilStatResult res = MilObjects.Get<MilStatResult>(StatResultId);
            MilBuf mask = null;
            // StatType is not read: every call fills all four values, whereas MIL computes the
            // statistics that StatType names.
            if (Condition == M_STAT_LIST)
                mask = MilObjects.Buffer(CondLow);
            else if (Condition != M_NULL)
                throw new ArgumentException("MIL: unsupported statistics condition " + Condition);
            int w = mask == null ? src.Width : Math.Min(src.Width, mask.Width);
            int h = mask == null ? src.Height : Math.Min(src.Height, mask.Height);
            double sum = 0;
            long count = 0;
            int min = int.MaxValue, max = int.MinValue;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (mask != null && mask.Get(x, y) == 0)
                        continue;
                    int v = src.Get(x, y);
                    sum += v;
                    count++;
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
            }
            res.Sum = sum;
            res.Mean = count == 0 ? 0 : sum / count;
            res.Min = count == 0 ? 0 : min;
            res.Max = count == 0 ? 0 : max;
        }

        public static void MimGetResult(MIL_ID ImResultId, long ResultType, ref double UserVarPtr)
        {
            UserVarPtr = MilObjects.Get<MilStatResult>(ImResultId).Value(ResultType);
        }

        public static void MimGetResult(MIL_ID ImResultId, long ResultType, ref int UserVarPtr)
        {
            UserVarPtr = (int)MilObjects.Get<MilStatResult>(ImResultId).Value(ResultType);
        }

        /// <summary>
        /// Binary erosion (M_BINARY: non-zero is on) with a 3x3 square NbIteration times; neighbours
        /// outside the image are ignored.
        /// </summary>
        public static void MimErode(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode)
        {
            // ProcMode is ignored here and in MimDilate, MimOpen and MimClose, so the operation is
            // always binary; MIL with M_GRAYSCALE applies a grey-level minimum or maximum filter
            // instead.
            Morph(SrcImageBufId, DestImageBufId, NbIteration, true);
        }

        public static void MimDilate(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode)
        {
            Morph(SrcImageBufId, DestImageBufId, NbIteration, false);
        }

        /// <summary>
        /// Erosion then dilation.
        /// </summary>
        public static void MimOpen(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode)
        {
            Morph(SrcImageBufId, DestImageBufId, NbIteration, true);
            Morph(DestImageBufId, DestImageBufId, NbIteration, false);
        }

        /// <summary>
        /// Dilation then erosion.
        /// </summary>
        public static void MimClose(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode)
        {
            Morph(SrcImageBufId, DestImageBufId, NbIteration, false);
            Morph(DestImageBufId, DestImageBufId, NbIteration, true);
        }

        /// <summary>
        /// n 3x3 passes equal one (2n+1)-square window, clipped at the border: a running count of on
        /// pixels along each row into a temporary image, then down the columns into dst.
        /// </summary>
        private static unsafe void Morph(MIL_ID srcId, MIL_ID dstId, long n, bool erode)
        {
            MilBuf src = MilObjects.Buffer(srcId);
            MilBuf dst = MilObjects.Buffer(dstId);
            if (src.BytesPerPixel != 1 || dst.BytesPerPixel != 1)
                throw new ArgumentException("MIL: binary morphology needs 1-bit or 8-bit buffers");
            int w = Math.Min(src.Width, dst.Width), h = Math.Min(src.Height, dst.Height);
            int r = (int)Math.Max(0, n);
            byte on = (byte)dst.MaxValue;
            MilBuf tmp = MilBuf.Alloc(w, h, 8);
            int[] count = new int[w];
            try
            {
                for (int y = 0; y < h; y++)
                {
                    byte* s = src.Row(y), t = tmp.Row(y);
                    int c = 0;
                    for (int x = 0; x < Math.Min(r, w); x++)
                        c += s[x] != 0 ? 1 : 0;
                    for (int x = 0; x < w; x++)
                    {
                        if (x + r < w && s[x + r] != 0)
                            c++;
                        if (x - r - 1 >= 0 && s[x - r - 1] != 0)
                            c--;
                        int len = Math.Min(w - 1, x + r) - Math.Max(0, x - r) + 1;
                        t[x] = (byte)(erode ? (c == len ? 1 : 0) : (c > 0 ? 1 : 0));
                    }
                }
                for (int y = 0; y < Math.Min(r, h); y++)
                    Accumulate(count, tmp.Row(y), w, 1);
                for (int y = 0; y < h; y++)
                {
                    if (y + r < h)
                        Accumulate(count, tmp.Row(y + r), w, 1);
                    if (y - r - 1 >= 0)
                        Accumulate(count, tmp.Row(y - r - 1), w, -1);
                    int len = Math.Min(h - 1, y + r) - Math.Max(0, y - r) + 1;
                    byte* d = dst.Row(y);
                    for (int x = 0; x < w; x++)
                        d[x] = (erode ? count[x] == len : count[x] > 0) ? on : (byte)0;
                }
            }
            finally
            {
                tmp.Free();
            }
        }

        private static unsafe void Accumulate(int[] count, byte* row, int w, int sign)
        {
            for (int x = 0; x < w; x++)
                count[x] += row[x] * sign;
        }

        /// <summary>
        /// Zhang-Suen thinning of the non-zero pixels to a one-pixel 8-connected skeleton: until stable
        /// for a negative NbIteration (M_TO_SKELETON), else at most that many passes.
        /// </summary>
        public static unsafe void MimThin(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode)
        {
            MilBuf src = MilObjects.Buffer(SrcImageBufId);
            MilBuf dst = MilObjects.Buffer(DestImageBufId);
            if (src.BytesPerPixel != 1 || dst.BytesPerPixel != 1)
                throw new ArgumentException("MIL: thinning needs 1-bit or 8-bit buffers");
            int w = Math.Min(src.Width, dst.Width), h = Math.Min(src.Height, dst.Height);
            int pw = w + 2;
            byte[] img = new byte[pw * (h + 2)];
            List<int> on = new List<int>();
            for (int y = 0; y < h; y++)
            {
                byte* s = src.Row(y);
                for (int x = 0; x < w; x++)
                {
                    if (s[x] != 0)
                    {
                        img[(y + 1) * pw + x + 1] = 1;
                        on.Add((y + 1) * pw + x + 1);
                    }
                }
            }
            // Neighbour offsets P2..P9: N, NE, E, SE, S, SW, W, NW.
            int[] nb = { -pw, -pw + 1, 1, pw + 1, pw, pw - 1, -1, -pw - 1 };
            List<int> del = new List<int>();
            bool changed = true;
            for (long pass = 0; changed && (NbIteration < 0 || pass < NbIteration); pass++)
            {
                changed = false;
                for (int step = 0; step < 2; step++)
                {
                    del.Clear();
                    foreach (int i in on)
                    {
                        if (img[i] == 0)
                            continue;
                        int b = 0, a = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            b += img[i + nb[k]];
                            if (img[i + nb[k]] == 0 && img[i + nb[(k + 1) % 8]] == 1)
                                a++;
                        }
                        int p2 = img[i + nb[0]], p4 = img[i + nb[2]], p6 = img[i + nb[4]], p8 = img[i + nb[6]];
                        bool ok = step == 0 ? p2 * p4 * p6 == 0 && p4 * p6 * p8 == 0 : p2 * p4 * p8 == 0 && p2 * p6 * p8 == 0;
                        if (b >= 2 && b <= 6 && a == 1 && ok)
                            del.Add(i);
                    }
                    foreach (int i in del)
                        img[i] = 0;
                    changed |= del.Count > 0;
                }
                on.RemoveAll(i => img[i] == 0);
            }
            byte max = (byte)dst.MaxValue;
            for (int y = 0; y < h; y++)
            {
                byte* d = dst.Row(y);
                for (int x = 0; x < w; x++)
                    d[x] = img[(y + 1) * pw + x + 1] != 0 ? max : (byte)0;
            }
        }
    }

    /// <summary>
    /// The values MimStat computes; MimGetResult strips the M_TYPE_* bits.
    /// </summary>
    internal sealed class MilStatResult
    {
        public double Sum;
        public double Mean;
        public double Min;
        public double Max;

        public double Value(long resultType)
        {
            long type = resultType & 0xFFFFFFFFL;
            if (type == MIL.M_STAT_SUM)
                return Sum;
            if (type == MIL.M_STAT_MEAN)
                return Mean;
            if (type == MIL.M_MIN)
                return Min;
            if (type == MIL.M_MAX)
                return Max;
            throw new ArgumentException("MIL: unsupported statistics result " + resultType);
        }
    }
}
