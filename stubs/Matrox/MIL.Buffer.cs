// Replacement of Matrox MIL's buffer functions (Mbuf*, MimFlip), written for this project (MIL is not to be had).
// Buffers are MilBuf objects in unmanaged memory; image files go through System.Drawing on streams.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        /// <summary>
        /// A zero-filled owned buffer of 1, 8, 16 or 24 bits.
        /// </summary>
        public static void MbufAlloc2d(MIL_ID SystemId, long SizeX, long SizeY, long Type, long Attribute, ref MIL_ID BufIdPtr)
        {
            BufIdPtr = MilObjects.Add(MilBuf.Alloc((int)SizeX, (int)SizeY, CheckBits(Type)));
        }

        /// <summary>
        /// Wraps caller memory without copying (M_HOST_ADDRESS, pitch in pixels); MbufFree leaves the memory alone.
        /// </summary>
        public static void MbufCreate2d(MIL_ID SystemId, long SizeX, long SizeY, long Type, long Attribute, long ControlFlag, long Pitch, ulong DataPtr, ref MIL_ID BufIdPtr)
        {
            int bits = CheckBits(Type);
            if ((ControlFlag & M_HOST_ADDRESS) == 0 || DataPtr == 0 || SizeX <= 0 || SizeY <= 0 || Pitch < SizeX)
                throw new ArgumentException("MIL: MbufCreate2d needs a host address, a size and a pitch of at least the width");
            MilBuf buf = MilBuf.Alias(new IntPtr((long)DataPtr), (int)SizeX, (int)SizeY, bits, 0);
            buf.Pitch = (int)Pitch * buf.BytesPerPixel;
            BufIdPtr = MilObjects.Add(buf);
        }

        private static int CheckBits(long type)
        {
            if (type != 1 && type != 8 && type != 16 && type != 24)
                throw new ArgumentException("MIL: unsupported buffer type " + type);
            return (int)type;
        }

        /// <summary>
        /// Releases the handle; the memory only when the buffer owns it.
        /// </summary>
        public static void MbufFree(MIL_ID BufId)
        {
            MilObjects.Remove<MilBuf>(BufId).Free();
        }

        /// <summary>
        /// Fills the buffer with a colour converted to its depth (RGB flag or plain number).
        /// </summary>
        public static unsafe void MbufClear(MIL_ID DestImageBufId, double Color)
        {
            MilBuf buf = MilObjects.Buffer(DestImageBufId);
            for (int x = 0; x < buf.Width; x++)
                buf.SetColor(x, 0, Color);
            int bytes = buf.Width * buf.BytesPerPixel;
            for (int y = 1; y < buf.Height; y++)
                Buffer.MemoryCopy(buf.Row(0), buf.Row(y), bytes, bytes);
        }

        /// <summary>
        /// Copies the common area row by row (same depth); source and destination may share memory.
        /// </summary>
        public static unsafe void MbufCopy(MIL_ID SrcBufId, MIL_ID DestBufId)
        {
            MilBuf src = MilObjects.Buffer(SrcBufId);
            MilBuf dst = MilObjects.Buffer(DestBufId);
            if (src.Bits != dst.Bits)
                throw new ArgumentException("MIL: MbufCopy between " + src.Bits + "-bit and " + dst.Bits + "-bit buffers");
            int w = Math.Min(src.Width, dst.Width) * src.BytesPerPixel;
            int h = Math.Min(src.Height, dst.Height);
            bool up = (long)dst.Data > (long)src.Data;
            for (int i = 0; i < h; i++)
            {
                int y = up ? h - 1 - i : i;
                Buffer.MemoryCopy(src.Row(y), dst.Row(y), w, w);
            }
        }

        /// <summary>
        /// Reads a SizeX x SizeY area row by row into the array (24-bit gives the gray value).
        /// </summary>
        public static void MbufGet2d(MIL_ID SrcBufId, long OffX, long OffY, long SizeX, long SizeY, int[] UserArrayPtr)
        {
            MilBuf buf = MilObjects.Buffer(SrcBufId);
            if (OffX < 0 || OffY < 0 || OffX + SizeX > buf.Width || OffY + SizeY > buf.Height || UserArrayPtr.Length < SizeX * SizeY)
                throw new ArgumentOutOfRangeException("OffX", "MIL: MbufGet2d area is outside the buffer or the array");
            int i = 0;
            for (int y = (int)OffY; y < OffY + SizeY; y++)
                for (int x = (int)OffX; x < OffX + SizeX; x++)
                    UserArrayPtr[i++] = buf.Get(x, y);
        }

        /// <summary>
        /// Swaps rows top to bottom (M_FLIP_VERTICAL); works in place.
        /// </summary>
        public static unsafe void MimFlip(MIL_ID SrcImageBufId, MIL_ID DestImageBufId, long Operation, long OpFlag)
        {
            if (Operation != M_FLIP_VERTICAL)
                throw new ArgumentException("MIL: unsupported flip " + Operation);
            MilBuf src = MilObjects.Buffer(SrcImageBufId);
            MilBuf dst = MilObjects.Buffer(DestImageBufId);
            if (src.Bits != dst.Bits || src.Size != dst.Size)
                throw new ArgumentException("MIL: MimFlip needs buffers of the same size and depth");
            int w = src.Width * src.BytesPerPixel;
            byte[] temp = new byte[2 * w];
            fixed (byte* t = temp)
            {
                for (int y = 0; y < (src.Height + 1) / 2; y++)
                {
                    int y2 = src.Height - 1 - y;
                    Buffer.MemoryCopy(src.Row(y), t, w, w);
                    Buffer.MemoryCopy(src.Row(y2), t + w, w, w);
                    Buffer.MemoryCopy(t + w, dst.Row(y), w, w);
                    Buffer.MemoryCopy(t, dst.Row(y2), w, w);
                }
            }
        }

        /// <summary>
        /// Loads an image file (BMP, PNG, JPG, TIFF) into the existing buffer: gray (or RGB), common area.
        /// </summary>
        public static void MbufLoad(string FileName, MIL_ID BufId)
        {
            MilBuf buf = MilObjects.Buffer(BufId);
            using (FileStream fs = File.OpenRead(FileName))
            using (Bitmap bmp = new Bitmap(fs))
                MilImageFile.FromBitmap(bmp, buf);
        }

        /// <summary>
        /// M_LOAD: loads the file into the existing buffer as MbufLoad does; throws when it cannot be read.
        /// </summary>
        public static void MbufImport(string FileName, long FileFormat, long Operation, MIL_ID SystemId, ref MIL_ID BufIdPtr)
        {
            if (Operation != M_LOAD)
                throw new ArgumentException("MIL: unsupported import operation " + Operation);
            MbufLoad(FileName, BufIdPtr);
        }

        /// <summary>
        /// Saves in MIL's native form, a TIFF, whatever the extension.
        /// </summary>
        public static void MbufSave(string FileName, MIL_ID BufId)
        {
            MilImageFile.SaveTiff(FileName, MilObjects.Buffer(BufId));
        }

        /// <summary>
        /// Exports as M_BMP or M_TIFF (any compression flag added to M_TIFF is ignored).
        /// </summary>
        public static void MbufExport(string FileName, long FileFormat, MIL_ID SrcBufId)
        {
            MilBuf buf = MilObjects.Buffer(SrcBufId);
            if (FileFormat == M_BMP)
            {
                using (Bitmap bmp = MilImageFile.ToBitmap(buf, buf.Bits == 24 ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed))
                using (FileStream fs = File.Create(FileName))
                    bmp.Save(fs, ImageFormat.Bmp);
            }
            else if ((FileFormat & ~0xFFL) == M_TIFF)
                MilImageFile.SaveTiff(FileName, buf);
            else
                throw new ArgumentException("MIL: unsupported export format " + FileFormat);
        }
    }

    /// <summary>
    /// Image file conversion between MilBuf and System.Drawing, and a small TIFF writer
    /// (libgdiplus cannot save 8-bit or 1-bit TIFF).
    /// </summary>
    internal static unsafe class MilImageFile
    {
        public static Size FileSize(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (Image img = Image.FromStream(fs, false, false))
                return img.Size;
        }

        /// <summary>
        /// Copies the common area of a bitmap of any readable format into buf: RGB for 24-bit,
        /// otherwise the gray value (exact for gray images); 1-bit takes gray >= 128 as 1.
        /// </summary>
        public static void FromBitmap(Bitmap bmp, MilBuf buf)
        {
            int w = Math.Min(bmp.Width, buf.Width), h = Math.Min(bmp.Height, buf.Height);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                {
                    byte* s = (byte*)data.Scan0 + (long)y * data.Stride;
                    byte* d = buf.Row(y);
                    for (int x = 0; x < w; x++, s += 4)
                    {
                        int gray = (s[2] * 299 + s[1] * 587 + s[0] * 114 + 500) / 1000;
                        switch (buf.Bits)
                        {
                            case 1: d[x] = (byte)(gray >= 128 ? 1 : 0); break;
                            case 8: d[x] = (byte)gray; break;
                            case 16: ((ushort*)d)[x] = (ushort)gray; break;
                            default: d[3 * x] = s[2]; d[3 * x + 1] = s[1]; d[3 * x + 2] = s[0]; break;
                        }
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// A new bitmap of the buffer: 8bpp indexed with a gray palette (1-bit as 0/255, 16-bit clamped),
        /// or 24bpp RGB.
        /// </summary>
        public static Bitmap ToBitmap(MilBuf buf, PixelFormat format)
        {
            if (format != PixelFormat.Format8bppIndexed && format != PixelFormat.Format24bppRgb)
                throw new ArgumentException("MIL: unsupported bitmap format " + format);
            Bitmap bmp = new Bitmap(buf.Width, buf.Height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                ColorPalette pal = bmp.Palette;
                for (int i = 0; i < 256; i++)
                    pal.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = pal;
            }
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, buf.Width, buf.Height), ImageLockMode.WriteOnly, format);
            try
            {
                bool rgb = format == PixelFormat.Format24bppRgb;
                for (int y = 0; y < buf.Height; y++)
                {
                    byte* d = (byte*)data.Scan0 + (long)y * data.Stride;
                    if (rgb)
                        RgbRow(buf, y, d, true);
                    else
                        GrayRow(buf, y, d);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        /// <summary>
        /// The 8-bit gray of a pixel: 1-bit as 0/255, 16-bit clamped, 24-bit luminance.
        /// </summary>
        private static byte Gray(MilBuf buf, int x, int y)
        {
            if (buf.Bits == 1)
                return (byte)(buf.Row(y)[x] != 0 ? 255 : 0);
            return (byte)Math.Min(255, buf.Get(x, y));
        }

        private static void GrayRow(MilBuf buf, int y, byte* d)
        {
            for (int x = 0; x < buf.Width; x++)
                d[x] = Gray(buf, x, y);
        }

        private static void RgbRow(MilBuf buf, int y, byte* d, bool bgr)
        {
            byte* s = buf.Row(y);
            for (int x = 0; x < buf.Width; x++, d += 3, s += 3)
            {
                if (buf.Bits == 24)
                {
                    d[0] = s[bgr ? 2 : 0];
                    d[1] = s[1];
                    d[2] = s[bgr ? 0 : 2];
                }
                else
                    d[0] = d[1] = d[2] = Gray(buf, x, y);
            }
        }

        /// <summary>
        /// Writes an uncompressed baseline TIFF in one strip: 8-bit gray (MinIsBlack; 1-bit as 0/255,
        /// 16-bit clamped) or 8-8-8 RGB for 24-bit buffers.
        /// </summary>
        public static void SaveTiff(string file, MilBuf buf)
        {
            int spp = buf.Bits == 24 ? 3 : 1;
            int rowBytes = buf.Width * spp;
            const int entries = 12;
            int ifd = 8, extra = ifd + 2 + entries * 12 + 4, data = extra + 6 + 16;
            using (FileStream fs = File.Create(file))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                w.Write((ushort)0x4949);
                w.Write((ushort)42);
                w.Write(ifd);
                w.Write((ushort)entries);
                Entry(w, 256, 4, 1, buf.Width);                             // ImageWidth
                Entry(w, 257, 4, 1, buf.Height);                            // ImageLength
                Entry(w, 258, 3, spp, spp == 1 ? 8 : extra);                // BitsPerSample
                Entry(w, 259, 3, 1, 1);                                     // Compression: none
                Entry(w, 262, 3, 1, spp == 1 ? 1 : 2);                      // MinIsBlack or RGB
                Entry(w, 273, 4, 1, data);                                  // StripOffsets
                Entry(w, 277, 3, 1, spp);                                   // SamplesPerPixel
                Entry(w, 278, 4, 1, buf.Height);                            // RowsPerStrip
                Entry(w, 279, 4, 1, rowBytes * buf.Height);                 // StripByteCounts
                Entry(w, 282, 5, 1, extra + 6);                             // XResolution
                Entry(w, 283, 5, 1, extra + 14);                            // YResolution
                Entry(w, 296, 3, 1, 1);                                     // ResolutionUnit: none
                w.Write(0);
                w.Write((ushort)8); w.Write((ushort)8); w.Write((ushort)8);
                w.Write(72); w.Write(1); w.Write(72); w.Write(1);
                byte[] row = new byte[rowBytes];
                fixed (byte* r = row)
                {
                    for (int y = 0; y < buf.Height; y++)
                    {
                        if (spp == 3)
                            RgbRow(buf, y, r, false);
                        else
                            GrayRow(buf, y, r);
                        w.Write(row);
                    }
                }
            }
        }

        private static void Entry(BinaryWriter w, ushort tag, ushort type, int count, int value)
        {
            w.Write(tag);
            w.Write(type);
            w.Write(count);
            if (type == 3 && count == 1)
            {
                w.Write((ushort)value);
                w.Write((ushort)0);
            }
            else
                w.Write(value);
        }
    }
}
