using System.Drawing;
using mjUtility.GEO;
using Xunit;

namespace AOIKernel.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// The orientation learning relies on, around a square whose outline runs clockwise on screen
        /// (y down): edge normals point out of it, turning the normal left gives the tangent, and the
        /// convex corners have CalcAngle 90 (aoiLearn's interior angle 180 - 90).
        /// </summary>
        [Fact]
        public void ClockwiseOutlineHasOutwardNormalsAndConvexAngles()
        {
            var sq = new[] { new PointF(0, 0), new PointF(10, 0), new PointF(10, 10), new PointF(0, 10), new PointF(0, 0) };
            var centre = new PointF(5, 5);
            for (int i = 0; i < 4; i++)
            {
                var edge = new aoiProcessEdgeItem(new aoiEdgeItem());
                edge.Update(sq[i], sq[i + 1], 2);
                Assert.Equal(4, edge.TestPointCount);
                PointF mid = new PointF((sq[i].X + sq[i + 1].X) / 2, (sq[i].Y + sq[i + 1].Y) / 2);
                PointF outward = new PointF(mid.X - centre.X, mid.Y - centre.Y);
                Assert.True(Geometric.VectorDot(edge.NormalVector, outward) > 0, "normal of edge " + i);
                Assert.Equal(edge.TangentVector, Geometric.VectorTurnLeft(edge.NormalVector, 1));
                Assert.Equal(90, Geometric.CalcAngle(sq[i], sq[i + 1], sq[(i + 2) % 4]), 6);
            }
        }
    }
}
