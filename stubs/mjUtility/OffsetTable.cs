// Replacement of the maker's mjUtility alignment table (GEO.OffsetTable), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace mjUtility.GEO
{
    /// <summary>
    /// Matched point pairs (design point, found point) and the least-squares map from design to found:
    /// affine for three or more pairs not on one line, otherwise the mean offset. Until a fit exists
    /// LegalFunc is false and the map is the identity.
    /// </summary>
    public class OffsetTable
    {
        private readonly List<Point> m_dst = new List<Point>();
        private readonly List<Point> m_src = new List<Point>();
        // x' = m_a[0] + m_a[1]*x + m_a[2]*y and y' = m_b[0] + m_b[1]*x + m_b[2]*y
        private readonly double[] m_a = new double[3];
        private readonly double[] m_b = new double[3];

        public OffsetTable()
        {
            Reset();
        }

        /// <summary>
        /// Adds a pair: dst_pt is the design point and src_pt where it was found.
        /// </summary>
        public void AddOffset(Point dst_pt, Point src_pt)
        {
            m_dst.Add(dst_pt);
            m_src.Add(src_pt);
        }

        /// <summary>
        /// Maps a design point to where it is found; the identity while LegalFunc is false.
        /// </summary>
        public PointF CalFunctionValue_XY(PointF pt)
        {
            if (!LegalFunc)
            {
                return pt;
            }
            return new PointF((float)(m_a[0] + m_a[1] * pt.X + m_a[2] * pt.Y), (float)(m_b[0] + m_b[1] * pt.X + m_b[2] * pt.Y));
        }

        public bool LegalFunc { get; private set; }

        public void Reset()
        {
            m_dst.Clear();
            m_src.Clear();
            SetFit(0, 0, 0, 0, 1, 0, 0, 1);
            LegalFunc = false;
        }

        public int TableLength { get { return m_dst.Count; } }

        /// <summary>
        /// Fits the map to the pairs added so far.
        /// </summary>
        public void UpdateCoefficientLR_XY()
        {
            int n = m_dst.Count;
            LegalFunc = n > 0;
            if (n == 0)
            {
                SetFit(0, 0, 0, 0, 1, 0, 0, 1);
                return;
            }
            // Means, then sums over the centred coordinates.
            double mx = 0, my = 0, mu = 0, mv = 0;
            for (int i = 0; i < n; i++)
            {
                mx += m_dst[i].X; my += m_dst[i].Y; mu += m_src[i].X; mv += m_src[i].Y;
            }
            mx /= n; my /= n; mu /= n; mv /= n;
            double sxx = 0, sxy = 0, syy = 0, sxu = 0, syu = 0, sxv = 0, syv = 0;
            for (int i = 0; i < n; i++)
            {
                double x = m_dst[i].X - mx, y = m_dst[i].Y - my, u = m_src[i].X - mu, v = m_src[i].Y - mv;
                sxx += x * x; sxy += x * y; syy += y * y;
                sxu += x * u; syu += y * u; sxv += x * v; syv += y * v;
            }
            double det = sxx * syy - sxy * sxy;
            double scale = sxx + syy;
            if (n < 3 || det <= 1e-9 * scale * scale)
            {
                // Too few pairs, or all on one line: translation only.
                SetFit(mx, my, mu, mv, 1, 0, 0, 1);
                return;
            }
            SetFit(mx, my, mu, mv,
                (sxu * syy - syu * sxy) / det, (syu * sxx - sxu * sxy) / det,
                (sxv * syy - syv * sxy) / det, (syv * sxx - sxv * sxy) / det);
        }

        /// <summary>
        /// Sets x' = mu + a1 (x - mx) + a2 (y - my) and y' = mv + b1 (x - mx) + b2 (y - my).
        /// </summary>
        private void SetFit(double mx, double my, double mu, double mv, double a1, double a2, double b1, double b2)
        {
            m_a[0] = mu - a1 * mx - a2 * my; m_a[1] = a1; m_a[2] = a2;
            m_b[0] = mv - b1 * mx - b2 * my; m_b[1] = b1; m_b[2] = b2;
        }
    }
}
