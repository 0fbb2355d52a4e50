// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MimAllocResult(MIL_ID SystemId, long NumberOfResultElement, long ResultType, ref MIL_ID ImResultIdPtr) { throw new NotImplementedException(); }
        public static void MimArith(MIL_ID Src1ImageBufId, MIL_ID Src2ImageBufId, MIL_ID DestImageBufId, long Operation) { throw new NotImplementedException(); }
        public static long MimBinarize(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long Condition, double CondLow, double CondHigh) { throw new NotImplementedException(); }
        public static void MimClose(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode) { throw new NotImplementedException(); }
        public static void MimDilate(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode) { throw new NotImplementedException(); }
        public static void MimErode(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode) { throw new NotImplementedException(); }
        public static void MimFree(MIL_ID ImResultId) { throw new NotImplementedException(); }
        public static void MimGetResult(MIL_ID ImResultId, long ResultType, ref double UserVarPtr) { throw new NotImplementedException(); }
        public static void MimGetResult(MIL_ID ImResultId, long ResultType, ref int UserVarPtr) { throw new NotImplementedException(); }
        public static void MimOpen(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode) { throw new NotImplementedException(); }
        public static void MimStat(MIL_ID SrcImageBufId, MIL_ID StatResultId, long StatType, long Condition, MIL_ID CondLow, long CondHigh) { throw new NotImplementedException(); }
        public static void MimThin(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long NbIteration, long ProcMode) { throw new NotImplementedException(); }
    }
}
