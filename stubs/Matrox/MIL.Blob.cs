// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MblobAllocFeatureList(MIL_ID SystemId, ref MIL_ID FeatureListIdPtr) { throw new NotImplementedException(); }
        public static void MblobAllocResult(MIL_ID SystemId, ref MIL_ID BlobResIdPtr) { throw new NotImplementedException(); }
        public static void MblobCalculate(MIL_ID BlobIdentImageId, MIL_ID GrayImageId, MIL_ID FeatureListId, MIL_ID BlobResId) { throw new NotImplementedException(); }
        public static void MblobDraw(MIL_ID GraContextId, MIL_ID BlobResId, MIL_ID DestImageBufId, long Operation, long Label, long ControlFlag) { throw new NotImplementedException(); }
        public static void MblobFree(MIL_ID BlobId) { throw new NotImplementedException(); }
        public static void MblobGetResult(MIL_ID BlobResId, long Feature, MIL_INT[] TargetArrayPtr) { throw new NotImplementedException(); }
        public static void MblobGetResult(MIL_ID BlobResId, long Feature, double[] TargetArrayPtr) { throw new NotImplementedException(); }
        public static void MblobGetResult(MIL_ID BlobResId, long Feature, float[] TargetArrayPtr) { throw new NotImplementedException(); }
        public static void MblobGetResult(MIL_ID BlobResId, long Feature, int[] TargetArrayPtr) { throw new NotImplementedException(); }
        public static void MblobGetResultSingle(MIL_ID BlobResId, long LabelVal, long Feature, double[] ValuePtr) { throw new NotImplementedException(); }
        public static void MblobGetResultSingle(MIL_ID BlobResId, long LabelVal, long Feature, ref int ValuePtr) { throw new NotImplementedException(); }
        public static void MblobSelectFeature(MIL_ID FeatureListId, long Feature) { throw new NotImplementedException(); }
    }
}
