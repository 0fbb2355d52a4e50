// Replacement of Matrox MIL's graphics functions (Mgra*), written for this project (MIL is not to be had).
// Pixel (i,j) has its centre at (i,j); a point (x,y) is drawn at (x - BOX_X, y - BOX_Y), clipped to the image.
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MgraAlloc(MIL_ID SystemId, ref MIL_ID GraContextIdPtr)
        {
            GraContextIdPtr = MilObjects.Add(new MilGraContext());
        }

        public static void MgraFree(MIL_ID GraContextId)
        {
            MilObjects.Remove<MilGraContext>(GraContextId);
        }

        /// <summary>
        /// The drawing colour, converted to each target's depth when drawing.
        /// </summary>
        public static void MgraColor(MIL_ID GraContextId, double ForegroundColor)
        {
            MilObjects.Graphics(GraContextId).Color = ForegroundColor;
        }

        /// <summary>
        /// M_BOX_X / M_BOX_Y: the draw offset subtracted from every coordinate.
        /// </summary>
        public static void MgraControl(MIL_ID GraContextId, long ControlType, double ControlValue)
        {
            MilGraContext gra = MilObjects.Graphics(GraContextId);
            if (ControlType == M_BOX_X)
                gra.OffsetX = ControlValue;
            else if (ControlType == M_BOX_Y)
                gra.OffsetY = ControlValue;
            else
                throw new ArgumentException("MIL: unsupported graphics control " + ControlType);
        }

        /// <summary>
        /// Sets the pixel nearest to (XPos, YPos) when it lies inside.
        /// </summary>
        public static void MgraDot(MIL_ID GraContextId, MIL_ID DestImageBufId, double XPos, double YPos)
        {
            MilGraContext gra = MilObjects.Graphics(GraContextId);
            MilBuf buf = MilObjects.Buffer(DestImageBufId);
            Plot(buf, gra.Color, Near(XPos - gra.OffsetX), Near(YPos - gra.OffsetY));
        }

        public static void MgraLine(MIL_ID GraContextId, MIL_ID DestImageBufId, double XStart, double YStart, double XEnd, double YEnd)
        {
            MilGraContext gra = MilObjects.Graphics(GraContextId);
            Line(MilObjects.Buffer(DestImageBufId), gra, XStart, YStart, XEnd, YEnd);
        }

        /// <summary>
        /// M_POLYLINE: connected segments, not closed. M_POLYGON: closed outline; with M_FILLED the
        /// scan-line fill of the inside plus the outline, so boundary pixels are included
        /// (fewer than 3 vertices draw just the outline). X2Ptr and Y2Ptr are unused (M_NULL).
        /// </summary>
        public static void MgraLines(MIL_ID GraContextId, MIL_ID DestImageBufId, long NumberOfLinesOrVertices, double[] XPtr, double[] YPtr, long X2Ptr, long Y2Ptr, long ControlFlag)
        {
            MilGraContext gra = MilObjects.Graphics(GraContextId);
            MilBuf buf = MilObjects.Buffer(DestImageBufId);
            int n = (int)Math.Min(NumberOfLinesOrVertices, Math.Min(XPtr.Length, YPtr.Length));
            bool polygon = (ControlFlag & ~M_FILLED) == M_POLYGON;
            if (!polygon && ControlFlag != M_POLYLINE)
                throw new ArgumentException("MIL: unsupported MgraLines mode " + ControlFlag);
            if (polygon && (ControlFlag & M_FILLED) != 0 && n >= 3)
                Fill(buf, gra, n, XPtr, YPtr);
            if (n == 1)
                Line(buf, gra, XPtr[0], YPtr[0], XPtr[0], YPtr[0]);
            for (int i = 0; i + 1 < n; i++)
                Line(buf, gra, XPtr[i], YPtr[i], XPtr[i + 1], YPtr[i + 1]);
            if (polygon && n >= 3)
                Line(buf, gra, XPtr[n - 1], YPtr[n - 1], XPtr[0], YPtr[0]);
        }

        private static int Near(double v)
        {
            return (int)Math.Floor(v + 0.5);
        }

        private static void Plot(MilBuf buf, double color, int x, int y)
        {
            if (x >= 0 && y >= 0 && x < buf.Width && y < buf.Height)
                buf.SetColor(x, y, color);
        }

        /// <summary>
        /// Bresenham between the rounded ends; only pixels inside the image are set, and a segment wholly
        /// on one side of the image is skipped.
        /// </summary>
        private static void Line(MilBuf buf, MilGraContext gra, double x1, double y1, double x2, double y2)
        {
            int x = Near(x1 - gra.OffsetX), y = Near(y1 - gra.OffsetY);
            int xe = Near(x2 - gra.OffsetX), ye = Near(y2 - gra.OffsetY);
            if ((x < 0 && xe < 0) || (y < 0 && ye < 0) || (x >= buf.Width && xe >= buf.Width) || (y >= buf.Height && ye >= buf.Height))
                return;
            int dx = Math.Abs(xe - x), dy = -Math.Abs(ye - y);
            int sx = x < xe ? 1 : -1, sy = y < ye ? 1 : -1, err = dx + dy;
            while (true)
            {
                Plot(buf, gra.Color, x, y);
                if (x == xe && y == ye)
                    break;
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y += sy;
                }
            }
        }

        /// <summary>
        /// Even-odd scan-line fill: on each pixel row y, the pixel centres between pairs of edge
        /// crossings (edges taken half-open in y), clipped to the image.
        /// </summary>
        private static unsafe void Fill(MilBuf buf, MilGraContext gra, int n, double[] xs, double[] ys)
        {
            double minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                minY = Math.Min(minY, ys[i] - gra.OffsetY);
                maxY = Math.Max(maxY, ys[i] - gra.OffsetY);
            }
            int y0 = (int)Math.Max(0, Math.Ceiling(minY)), y1 = (int)Math.Min(buf.Height - 1, Math.Floor(maxY));
            long value = buf.ColorValue(gra.Color);
            byte b = (byte)(buf.Bits == 1 ? (value != 0 ? 1 : 0) : Math.Max(0, Math.Min(255, value)));
            List<double> cross = new List<double>();
            for (int y = y0; y <= y1; y++)
            {
                cross.Clear();
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double ax = xs[i] - gra.OffsetX, ay = ys[i] - gra.OffsetY;
                    double bx = xs[j] - gra.OffsetX, by = ys[j] - gra.OffsetY;
                    if ((ay <= y && y < by) || (by <= y && y < ay))
                        cross.Add(ax + (y - ay) * (bx - ax) / (by - ay));
                }
                cross.Sort();
                byte* row = buf.Row(y);
                for (int k = 0; k + 1 < cross.Count; k += 2)
                {
                    int xa = (int)Math.Max(0, Math.Ceiling(cross[k]));
                    int xb = (int)Math.Min(buf.Width - 1, Math.Floor(cross[k + 1]));
                    for (int x = xa; x <= xb; x++)
                    {
                        if (buf.BytesPerPixel == 1)
                            row[x] = b;
                        else
                            buf.SetColor(x, y, gra.Color);
                    }
                }
            }
        }
    }
}
