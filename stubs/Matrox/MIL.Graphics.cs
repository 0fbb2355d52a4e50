// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MgraAlloc(MIL_ID SystemId, ref MIL_ID GraContextIdPtr) { throw new NotImplementedException(); }
        public static void MgraColor(MIL_ID GraContextId, double ForegroundColor) { throw new NotImplementedException(); }
        public static void MgraControl(MIL_ID GraContextId, long ControlType, double ControlValue) { throw new NotImplementedException(); }
        public static void MgraDot(MIL_ID GraContextId, MIL_ID DestImageBufId, double XPos, double YPos) { throw new NotImplementedException(); }
        public static void MgraFree(MIL_ID GraContextId) { throw new NotImplementedException(); }
        public static void MgraLine(MIL_ID GraContextId, MIL_ID DestImageBufId, double XStart, double YStart, double XEnd, double YEnd) { throw new NotImplementedException(); }
        public static void MgraLines(MIL_ID GraContextId, MIL_ID DestImageBufId, long NumberOfLinesOrVertices, double[] XPtr, double[] YPtr, long X2Ptr, long Y2Ptr, long ControlFlag) { throw new NotImplementedException(); }
    }
}
