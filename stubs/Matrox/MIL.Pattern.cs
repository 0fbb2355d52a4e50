// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MmodAllocResult(MIL_ID SystemId, long ResultType, ref MIL_ID ModResultIdPtr) { throw new NotImplementedException(); }
        public static void MmodFind(MIL_ID ModelContextId, MIL_ID TargetImageId, MIL_ID ModResultId) { throw new NotImplementedException(); }
        public static void MmodGetResult(MIL_ID ModResultId, long Index, long ResultType, double[] ResultArrayPtr) { throw new NotImplementedException(); }
        public static void MmodGetResult(MIL_ID ModResultId, long Index, long ResultType, ref MIL_INT ResultArrayPtr) { throw new NotImplementedException(); }
        public static void MpatAllocModel(MIL_ID SystemId, MIL_ID SrcImageBufId, long OffX, long OffY, long SizeX, long SizeY, long ModelType, ref MIL_ID PatModelIdPtr) { throw new NotImplementedException(); }
        public static void MpatAllocResult(MIL_ID SystemId, long NbEntries, ref MIL_ID PatResultIdPtr) { throw new NotImplementedException(); }
        public static void MpatFindModel(MIL_ID TargetImageBufId, MIL_ID PatModelId, MIL_ID PatResultId) { throw new NotImplementedException(); }
        public static void MpatFree(MIL_ID PatId) { throw new NotImplementedException(); }
        public static long MpatGetNumber(MIL_ID PatResultId, long CountPtr) { throw new NotImplementedException(); }
        public static void MpatGetResult(MIL_ID PatResultId, long ResultType, double[] ResultArrayPtr) { throw new NotImplementedException(); }
        public static void MpatPreprocModel(MIL_ID TypicalImageBufId, MIL_ID PatModelId, long ControlFlag) { throw new NotImplementedException(); }
        public static void MpatSetAcceptance(MIL_ID PatModelId, double AcceptanceThreshold) { throw new NotImplementedException(); }
        public static void MpatSetAngle(MIL_ID PatModelId, long ControlType, double ControlValue) { throw new NotImplementedException(); }
        public static void MpatSetCertainty(MIL_ID PatModelId, double CertaintyThreshold) { throw new NotImplementedException(); }
        public static void MpatSetNumber(MIL_ID PatModelId, long Number) { throw new NotImplementedException(); }
        public static void MpatSetPosition(MIL_ID PatModelId, long OffX, long OffY, long SizeX, long SizeY) { throw new NotImplementedException(); }
        public static void MpatSetSearchParameter(MIL_ID PatModelId, long Parameter, double Value) { throw new NotImplementedException(); }
    }
}
