// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MbufAlloc2d(MIL_ID SystemId, long SizeX, long SizeY, long Type, long Attribute, ref MIL_ID BufIdPtr) { throw new NotImplementedException(); }
        public static void MbufClear(MIL_ID DestImageBufId, double Color) { throw new NotImplementedException(); }
        public static void MbufCopy(MIL_ID SrcBufId, MIL_ID DestBufId) { throw new NotImplementedException(); }
        public static void MbufCreate2d(MIL_ID SystemId, long SizeX, long SizeY, long Type, long Attribute, long ControlFlag, long Pitch, ulong DataPtr, ref MIL_ID BufIdPtr) { throw new NotImplementedException(); }
        public static void MbufExport(string FileName, long FileFormat, MIL_ID SrcBufId) { throw new NotImplementedException(); }
        public static void MbufFree(MIL_ID BufId) { throw new NotImplementedException(); }
        public static void MbufGet2d(MIL_ID SrcBufId, long OffX, long OffY, long SizeX, long SizeY, int[] UserArrayPtr) { throw new NotImplementedException(); }
        public static void MbufImport(string FileName, long FileFormat, long Operation, MIL_ID SystemId, ref MIL_ID BufIdPtr) { throw new NotImplementedException(); }
        public static void MbufLoad(string FileName, MIL_ID BufId) { throw new NotImplementedException(); }
        public static void MbufSave(string FileName, MIL_ID BufId) { throw new NotImplementedException(); }
        public static void MimFlip(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long Operation, long OpFlag) { throw new NotImplementedException(); }
    }
}
