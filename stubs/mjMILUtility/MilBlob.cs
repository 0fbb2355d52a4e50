// Replacement of mjMILUtility's MilBlob helpers, written for this project (the original is not to be had).
using System.Collections.Generic;
using System.Drawing;
using Matrox.MatroxImagingLibrary;

namespace mjMILUtility
{
    public static class MilBlob
    {
        /// <summary>
        /// Splits blob chains where the chain type changes and closes each contour by repeating its
        /// first point; element [0] is the outer contour when the chains list it first.
        /// </summary>
        public static PointF[][] BlobSpliteChainCodesF(double[] xs, double[] ys, double[] types)
        {
            List<PointF[]> contours = new List<PointF[]>();
            int start = 0;
            for (int i = 1; i <= types.Length; i++)
            {
                if (i < types.Length && types[i] == types[start])
                    continue;
                PointF[] contour = new PointF[i - start + 1];
                for (int k = start; k < i; k++)
                    contour[k - start] = new PointF((float)xs[k], (float)ys[k]);
                contour[i - start] = contour[0];
                contours.Add(contour);
                start = i;
            }
            return contours.ToArray();
        }

        public static int GetBlobCount(MIL_ID blob_result)
        {
            return MilObjects.Get<MilBlobResult>(blob_result).Count;
        }
    }

}
