// Replacement of Matrox MIL's blob analysis (Mblob*), written for this project (MIL is not to be had).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MblobAllocFeatureList(MIL_ID SystemId, ref MIL_ID FeatureListIdPtr)
        {
            FeatureListIdPtr = MilObjects.Add(new MilBlobFeatureList());
        }

        public static void MblobAllocResult(MIL_ID SystemId, ref MIL_ID BlobResIdPtr)
        {
            BlobResIdPtr = MilObjects.Add(new MilBlobResult());
        }

        /// <summary>
        /// Every feature is always computed except the chains, which cost the most.
        /// </summary>
        public static void MblobSelectFeature(MIL_ID FeatureListId, long Feature)
        {
            MilBlobFeatureList list = MilObjects.Get<MilBlobFeatureList>(FeatureListId);
            if (Feature == M_CHAINS)
                list.Chains = true;
        }

        /// <summary>
        /// Labels the 8-connected non-zero pixels of the ident image; the gray image is not used.
        /// </summary>
        public static void MblobCalculate(MIL_ID BlobIdentImageId, MIL_ID GrayImageId, MIL_ID FeatureListId, MIL_ID BlobResId)
        {
            bool chains = MilObjects.Get<MilBlobFeatureList>(FeatureListId).Chains;
            MilObjects.Get<MilBlobResult>(BlobResId).Calculate(MilObjects.Buffer(BlobIdentImageId), chains);
        }

        /// <summary>
        /// Draws every pixel of blob Label in the context colour, shifted by minus the context offset, clipped to the destination.
        /// </summary>
        public static void MblobDraw(MIL_ID GraContextId, MIL_ID BlobResId, MIL_ID DestImageBufId, long Operation, long Label, long ControlFlag)
        {
            MilGraContext gra = MilObjects.Graphics(GraContextId);
            MilBlobResult res = MilObjects.Get<MilBlobResult>(BlobResId);
            MilBuf dst = MilObjects.Buffer(DestImageBufId);
            int b = res.Index(Label);
            int dx = (int)Math.Round(gra.OffsetX), dy = (int)Math.Round(gra.OffsetY);
            for (int r = res.RunStart[b]; r < res.RunStart[b + 1]; r++)
            {
                int y = res.RunY[r] - dy;
                if (y < 0 || y >= dst.Height)
                    continue;
                int x0 = Math.Max(0, res.RunX0[r] - dx), x1 = Math.Min(dst.Width - 1, res.RunX1[r] - dx);
                for (int x = x0; x <= x1; x++)
                    dst.SetColor(x, y, gra.Color);
            }
        }

        public static void MblobFree(MIL_ID BlobId)
        {
            object obj = MilObjects.Get<object>(BlobId);
            if (!(obj is MilBlobResult) && !(obj is MilBlobFeatureList))
                throw new ArgumentException("MIL: identifier " + BlobId.Value + " is not a blob object");
            MilObjects.Remove<object>(BlobId);
        }

        public static void MblobGetResult(MIL_ID BlobResId, long Feature, MIL_INT[] TargetArrayPtr)
        {
            double[] v = MilObjects.Get<MilBlobResult>(BlobResId).Feature(Feature);
            for (int i = 0; i < Math.Min(v.Length, TargetArrayPtr.Length); i++)
                TargetArrayPtr[i] = (long)v[i];
        }

        public static void MblobGetResult(MIL_ID BlobResId, long Feature, double[] TargetArrayPtr)
        {
            double[] v = MilObjects.Get<MilBlobResult>(BlobResId).Feature(Feature);
            Array.Copy(v, TargetArrayPtr, Math.Min(v.Length, TargetArrayPtr.Length));
        }

        public static void MblobGetResult(MIL_ID BlobResId, long Feature, float[] TargetArrayPtr)
        {
            double[] v = MilObjects.Get<MilBlobResult>(BlobResId).Feature(Feature);
            for (int i = 0; i < Math.Min(v.Length, TargetArrayPtr.Length); i++)
                TargetArrayPtr[i] = (float)v[i];
        }

        public static void MblobGetResult(MIL_ID BlobResId, long Feature, int[] TargetArrayPtr)
        {
            double[] v = MilObjects.Get<MilBlobResult>(BlobResId).Feature(Feature);
            for (int i = 0; i < Math.Min(v.Length, TargetArrayPtr.Length); i++)
                TargetArrayPtr[i] = (int)v[i];
        }

        /// <summary>
        /// M_CHAINS_X / M_CHAINS_Y / M_CHAINS_TYPE of one blob: border-pixel centres, outer chain first, then the holes.
        /// </summary>
        public static void MblobGetResultSingle(MIL_ID BlobResId, long LabelVal, long Feature, double[] ValuePtr)
        {
            int[] chain = MilObjects.Get<MilBlobResult>(BlobResId).Chain(LabelVal);
            int field;
            switch (Feature)
            {
                case M_CHAINS_X: field = 0; break;
                case M_CHAINS_Y: field = 1; break;
                case M_CHAINS_TYPE: field = 2; break;
                default: throw new ArgumentException("MIL: blob feature " + Feature + " is not a chain feature");
            }
            for (int i = 0; i < Math.Min(chain.Length / 3, ValuePtr.Length); i++)
                ValuePtr[i] = chain[3 * i + field];
        }

        /// <summary>
        /// M_CHAINS_RUNCODE: the number of chain points of one blob, all chains together.
        /// </summary>
        public static void MblobGetResultSingle(MIL_ID BlobResId, long LabelVal, long Feature, ref int ValuePtr)
        {
            if (Feature != M_CHAINS_RUNCODE)
                throw new ArgumentException("MIL: blob feature " + Feature + " is not M_CHAINS_RUNCODE");
            ValuePtr = MilObjects.Get<MilBlobResult>(BlobResId).Chain(LabelVal).Length / 3;
        }
    }

    /// <summary>
    /// A blob feature list; only whether chains are wanted matters.
    /// </summary>
    internal sealed class MilBlobFeatureList
    {
        public bool Chains;
    }
}
