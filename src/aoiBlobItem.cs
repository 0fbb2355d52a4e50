/*
 * A plain data holder for one blob's position, size and shape measurements, outline contours and a
 * flag, with no behavior.
 */
using mjUtility;
using System.Drawing;

namespace AOIKernel
{
    public class aoiBlobItem
    {
        public PointF Centroid = new PointF();
        public double Area = 0;
        public double Compactness;
        public double Breadth = 0;
        public double Elongation;

        public Rectangle BoundingBox;

        public PointF[][] Contours;


        public bool IsMultiValue = false;

    }
}
