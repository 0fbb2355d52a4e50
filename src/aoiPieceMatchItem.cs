/*
 * Holds one piece's match data: a ROI, an owned MIL match image and a list of contour sets.
 */
using Matrox.MatroxImagingLibrary;
using System.Collections.Generic;
using System.Drawing;

namespace AOIKernel
{
    public class aoiPieceMatchItem
    {
        public int Index = -1;
        public Rectangle PieceRoi = Rectangle.Empty;
        public MIL_ID MilMatchImage8 = MIL.M_NULL;
        public List<PointF[][]> ContoursList = new List<PointF[][]>();

        public aoiPieceMatchItem()
        {

        }

        public aoiPieceMatchItem(Rectangle pcs_roi)
        {
            PieceRoi = pcs_roi;
        }

        /// <summary>
        /// Frees the image and clears the contours; Index and PieceRoi are kept.
        /// </summary>
        public void Reset()
        {
            if (MilMatchImage8 != MIL.M_NULL) { MIL.MbufFree(MilMatchImage8); MilMatchImage8 = MIL.M_NULL; }
            ContoursList.Clear();
        }
    }
}
