// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjUtility.GEO
{
    public static class Geometric
    {
        public static Rectangle BoundingBox(PointF[] points) { throw new NotImplementedException(); }
        public static double CalcAngle(PointF pt1, PointF pt2, PointF pt3) { throw new NotImplementedException(); }
        public static PointF ExtendVector(this PointF pt, PointF vec, float dist) { throw new NotImplementedException(); }
        public static PointF[] InterpolatePoints(PointF pt_start, PointF pt_end) { throw new NotImplementedException(); }
        public static PointF[] InterpolatePoints(this PointF pt_start, PointF pt_end, int gap) { throw new NotImplementedException(); }
        public static PointF NormalVector(this PointF pt_start, PointF pt_end) { throw new NotImplementedException(); }
        public static PointF OffsetPoint(PointF pt, PointF offset) { throw new NotImplementedException(); }
        public static void OffsetPointArray(PointF[] points, PointF offset) { throw new NotImplementedException(); }
        public static PointF[] OffsetPointArrayWithClone(PointF[] points, PointF offset) { throw new NotImplementedException(); }
        public static Point[] PointFArrayToPointArray(PointF[] points) { throw new NotImplementedException(); }
        public static double PointToPointDist(PointF pt1, PointF pt2) { throw new NotImplementedException(); }
        public static PointF[] PolygonSimplify(PointF[] polygon, double dist_thd) { throw new NotImplementedException(); }
        public static PointF[] RotatePointArrayWithClone(PointF[] points, PointF center, RotateFlipType type) { throw new NotImplementedException(); }
        public static RectangleF RotateRect(RectangleF rect, PointF center, RotateFlipType type) { throw new NotImplementedException(); }
        public static PointF[] ScalePointArrayWithClone(PointF[] points, float scale) { throw new NotImplementedException(); }
        public static PointF TangentVector(this PointF pt_start, PointF pt_end) { throw new NotImplementedException(); }
        public static double VectorDot(PointF v1, PointF v2) { throw new NotImplementedException(); }
        public static PointF VectorTurnLeft(PointF vec, float len) { throw new NotImplementedException(); }
    }

}
