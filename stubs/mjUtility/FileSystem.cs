// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Matrox.MatroxImagingLibrary;

namespace mjUtility.FS
{
    public static class FileSystem
    {
        public static void CopyDirectory(string src_path, string dst_path) { throw new NotImplementedException(); }
        public static void CreateEmptyDirectory(string path) { throw new NotImplementedException(); }
        public static void DeleteDirectory(string path) { throw new NotImplementedException(); }
        public static void DeleteFile(string path) { throw new NotImplementedException(); }
    }

}
