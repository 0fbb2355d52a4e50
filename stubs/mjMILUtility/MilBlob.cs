// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    public static class MilBlob
    {
        public static PointF[][] BlobSpliteChainCodesF(double[] xs, double[] ys, double[] types) { throw new NotImplementedException(); }
        public static int GetBlobCount(MIL_ID blob_result) { throw new NotImplementedException(); }
    }

}
