/*
 * Data for one strip at column XID and X position, holding its pieces with both panel-wide IDs and
 * in-strip IDs and positions.
 */
using Matrox.MatroxImagingLibrary;
using System.Drawing;

namespace AOIKernel
{
    public class aoiStripPieceData
    {
        public int PieceID;
        public int PieceXID;
        public int PieceYID;
        public int StripPieceID; // 同一 條料 中的 PiceID
        public Point StripPiecePosition; // 同一 條料 中的 Piece X,Y

        public Rectangle PieceRegionRoi;
        public Rectangle PieceRegionFullRoi;
    }

    public class aoiStripData
    {
        public int XID;
        public float PositionXMM;
        public aoiStripPieceData[] StripPieceAry;
    }
}
