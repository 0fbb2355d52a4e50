// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjUtility.GEO
{
    public class OffsetTable
    {
        public OffsetTable() { }
        public void AddOffset(Point dst_pt, Point src_pt) { }
        public PointF CalFunctionValue_XY(PointF pt) { throw new NotImplementedException(); }
        public bool LegalFunc { get; set; }
        public void Reset() { }
        public int TableLength { get; set; }
        public void UpdateCoefficientLR_XY() { }
    }

}
