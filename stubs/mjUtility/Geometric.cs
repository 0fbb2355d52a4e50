// Replacement of the maker's mjUtility geometry helpers (GEO.Geometric), written for this project.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace mjUtility.GEO
{
    /// <summary>
    /// Point and vector helpers in image coordinates (x right, y down). With the blob on the right of
    /// its chains: NormalVector(p,q) points to the left of p→q on screen (out of the blob),
    /// VectorTurnLeft(NormalVector(p,q),1) == TangentVector(p,q), and CalcAngle is in (0,180) at
    /// convex corners.
    /// </summary>
    public static class Geometric
    {
        /// <summary>
        /// The pixel rectangle covering every point; never empty for a non-empty array.
        /// </summary>
        public static Rectangle BoundingBox(PointF[] points)
        {
            if (points == null || points.Length == 0)
            {
                return Rectangle.Empty;
            }
            float min_x = float.MaxValue, min_y = float.MaxValue, max_x = float.MinValue, max_y = float.MinValue;
            foreach (PointF pt in points)
            {
                min_x = Math.Min(min_x, pt.X);
                min_y = Math.Min(min_y, pt.Y);
                max_x = Math.Max(max_x, pt.X);
                max_y = Math.Max(max_y, pt.Y);
            }
            return Rectangle.FromLTRB((int)Math.Floor(min_x), (int)Math.Floor(min_y), (int)Math.Floor(max_x) + 1, (int)Math.Floor(max_y) + 1);
        }

        /// <summary>
        /// The turn at pt2 from direction pt1→pt2 to pt2→pt3, in degrees [0,360); right turns on
        /// screen are in (0,180).
        /// </summary>
        public static double CalcAngle(PointF pt1, PointF pt2, PointF pt3)
        {
            double a1 = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
            double a2 = Math.Atan2(pt3.Y - pt2.Y, pt3.X - pt2.X);
            double angle = (a2 - a1) * 180.0 / Math.PI;
            while (angle < 0)
            {
                angle += 360;
            }
            while (angle >= 360)
            {
                angle -= 360;
            }
            return angle;
        }

        /// <summary>
        /// pt + vec * dist.
        /// </summary>
        public static PointF ExtendVector(this PointF pt, PointF vec, float dist)
        {
            return new PointF(pt.X + vec.X * dist, pt.Y + vec.Y * dist);
        }

        /// <summary>
        /// Points about one pixel apart from pt_start to pt_end, both ends included.
        /// </summary>
        public static PointF[] InterpolatePoints(PointF pt_start, PointF pt_end)
        {
            return Interpolate(pt_start, pt_end, 1);
        }

        /// <summary>
        /// Points about gap pixels apart from pt_start to pt_end, both ends included.
        /// </summary>
        public static PointF[] InterpolatePoints(this PointF pt_start, PointF pt_end, int gap)
        {
            return Interpolate(pt_start, pt_end, Math.Max(1, gap));
        }

        private static PointF[] Interpolate(PointF p, PointF q, double gap)
        {
            double dist = PointToPointDist(p, q);
            if (dist == 0)
            {
                return new[] { p };
            }
            int n = Math.Max(1, (int)Math.Round(dist / gap));
            var points = new PointF[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                points[i] = new PointF((float)(p.X + (q.X - p.X) * t), (float)(p.Y + (q.Y - p.Y) * t));
            }
            return points;
        }

        /// <summary>
        /// The unit normal left of pt_start→pt_end on screen: (t.Y, -t.X) for the tangent t.
        /// </summary>
        public static PointF NormalVector(this PointF pt_start, PointF pt_end)
        {
            PointF t = TangentVector(pt_start, pt_end);
            return new PointF(t.Y, -t.X);
        }

        public static PointF OffsetPoint(PointF pt, PointF offset)
        {
            return new PointF(pt.X + offset.X, pt.Y + offset.Y);
        }

        /// <summary>
        /// Moves the points in place.
        /// </summary>
        public static void OffsetPointArray(PointF[] points, PointF offset)
        {
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = OffsetPoint(points[i], offset);
            }
        }

        public static PointF[] OffsetPointArrayWithClone(PointF[] points, PointF offset)
        {
            PointF[] result = (PointF[])points.Clone();
            OffsetPointArray(result, offset);
            return result;
        }

        public static Point[] PointFArrayToPointArray(PointF[] points)
        {
            return Array.ConvertAll(points, Point.Round);
        }

        public static double PointToPointDist(PointF pt1, PointF pt2)
        {
            double dx = pt2.X - pt1.X;
            double dy = pt2.Y - pt1.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Douglas-Peucker simplification keeping the first and last points. A closed polygon (first
        /// point repeated at the end) stays closed.
        /// </summary>
        public static PointF[] PolygonSimplify(PointF[] polygon, double dist_thd)
        {
            if (polygon.Length < 3)
            {
                return (PointF[])polygon.Clone();
            }
            bool[] keep = new bool[polygon.Length];
            keep[0] = keep[polygon.Length - 1] = true;
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, polygon.Length - 1));
            while (stack.Count > 0)
            {
                int first = stack.Peek().Key;
                int last = stack.Pop().Value;
                int far = -1;
                double far_dist = dist_thd;
                for (int i = first + 1; i < last; i++)
                {
                    double d = SegmentDist(polygon[i], polygon[first], polygon[last]);
                    if (d > far_dist)
                    {
                        far_dist = d;
                        far = i;
                    }
                }
                if (far >= 0)
                {
                    keep[far] = true;
                    stack.Push(new KeyValuePair<int, int>(first, far));
                    stack.Push(new KeyValuePair<int, int>(far, last));
                }
            }
            var result = new List<PointF>();
            for (int i = 0; i < polygon.Length; i++)
            {
                if (keep[i])
                {
                    result.Add(polygon[i]);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Distance of pt from the line through a and b, or from a when a and b coincide.
        /// </summary>
        private static double SegmentDist(PointF pt, PointF a, PointF b)
        {
            double len = PointToPointDist(a, b);
            if (len == 0)
            {
                return PointToPointDist(pt, a);
            }
            return Math.Abs((b.X - a.X) * (a.Y - pt.Y) - (a.X - pt.X) * (b.Y - a.Y)) / len;
        }

        public static PointF[] RotatePointArrayWithClone(PointF[] points, PointF center, RotateFlipType type)
        {
            return Array.ConvertAll(points, pt => Rotate(pt, center, type));
        }

        /// <summary>
        /// The axis-aligned bounds of the rectangle turned about center.
        /// </summary>
        public static RectangleF RotateRect(RectangleF rect, PointF center, RotateFlipType type)
        {
            PointF a = Rotate(rect.Location, center, type);
            PointF b = Rotate(new PointF(rect.Right, rect.Bottom), center, type);
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>
        /// Turns pt about center by a multiple of 90 degrees, clockwise on screen as RotateFlipType
        /// means; flips are not supported.
        /// </summary>
        private static PointF Rotate(PointF pt, PointF center, RotateFlipType type)
        {
            float dx = pt.X - center.X;
            float dy = pt.Y - center.Y;
            switch (type)
            {
                case RotateFlipType.RotateNoneFlipNone:
                    return pt;
                case RotateFlipType.Rotate90FlipNone:
                    return new PointF(center.X - dy, center.Y + dx);
                case RotateFlipType.Rotate180FlipNone:
                    return new PointF(center.X - dx, center.Y - dy);
                case RotateFlipType.Rotate270FlipNone:
                    return new PointF(center.X + dy, center.Y - dx);
                default:
                    throw new ArgumentException("Only rotations without flip are supported.", "type");
            }
        }

        public static PointF[] ScalePointArrayWithClone(PointF[] points, float scale)
        {
            return Array.ConvertAll(points, pt => new PointF(pt.X * scale, pt.Y * scale));
        }

        /// <summary>
        /// The unit vector from pt_start to pt_end; (0,0) when they coincide.
        /// </summary>
        public static PointF TangentVector(this PointF pt_start, PointF pt_end)
        {
            double len = PointToPointDist(pt_start, pt_end);
            if (len == 0)
            {
                return PointF.Empty;
            }
            return new PointF((float)((pt_end.X - pt_start.X) / len), (float)((pt_end.Y - pt_start.Y) / len));
        }

        public static double VectorDot(PointF v1, PointF v2)
        {
            return (double)v1.X * v2.X + (double)v1.Y * v2.Y;
        }

        /// <summary>
        /// (-vec.Y, vec.X) * len: a quarter turn counter-clockwise in y-up terms, so that it takes a
        /// NormalVector back to its TangentVector.
        /// </summary>
        public static PointF VectorTurnLeft(PointF vec, float len)
        {
            return new PointF(-vec.Y * len, vec.X * len);
        }
    }
}
