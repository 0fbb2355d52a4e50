/*
 * Plain data holders for circuit analysis: a circuit region with its centroid, area, box and
 * contours, an edge segment tied to a pad with typed endpoints, and a line segment with start, end
 * and overall check widths.
 */
using System;
using System.Drawing;

namespace AOIKernel
{
    public class aoiCircuitItem
    {
        public aoiCircuitType CircuitType;
        public int Index;
        public PointF Centroid;
        public double Area;
        public Rectangle BoundingBox;
        public PointF[][] Contours;
    }

    public class aoiEdgeItem
    {
        public int ID;
        public aoiEdgeType EdgeType;
        public int PadID;
        public PointF PointStart;
        public PointF PointEnd;
        /// <summary>
        /// Recomputed from the current endpoints on every read, so it always matches PointStart and
        /// PointEnd.
        /// </summary>
        public double Length { get { return mjUtility.GEO.Geometric.PointToPointDist(PointStart, PointEnd); } }

        /// <summary>
        /// Both endpoint types start as Normal until they are set.
        /// </summary>
        public aoiEndPointType EndPointTypeStart = aoiEndPointType.Normal;
        public aoiEndPointType EndPointTypeEnd = aoiEndPointType.Normal;
    }

    public class aoiLineCheckItem
    {
        public int ID;
        public PointF PointStart;
        public PointF PointEnd;
        public double CheckWidth;
        public double CheckWidthStart;
        public double CheckWidthEnd;
        public aoiEndPointType EndPointTypeStart = aoiEndPointType.Normal;
        public aoiEndPointType EndPointTypeEnd = aoiEndPointType.Normal;
    }
}
