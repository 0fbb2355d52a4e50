// Replacement of Matrox MIL's object store, written for this project (MIL is not to be had).
// Every MIL_ID names a managed object here; image buffers live in unmanaged memory that never moves.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Matrox.MatroxImagingLibrary
{
    /// <summary>
    /// Thread-safe registry of MIL objects.
    /// </summary>
    internal static class MilObjects
    {
        private static long s_next_id = 0x100000000L;
        private static readonly ConcurrentDictionary<long, object> s_objects = new ConcurrentDictionary<long, object>();
        private static readonly MilGraContext s_default_context = new MilGraContext();

        public static MIL_ID Add(object obj)
        {
            long id = System.Threading.Interlocked.Increment(ref s_next_id);
            s_objects[id] = obj;
            return new MIL_ID(id);
        }

        public static T Get<T>(MIL_ID id) where T : class
        {
            object obj;
            if (!s_objects.TryGetValue(id.Value, out obj))
                throw new ArgumentException("MIL: unknown identifier " + id.Value);
            T typed = obj as T;
            if (typed == null)
                throw new ArgumentException("MIL: identifier " + id.Value + " is not a " + typeof(T).Name);
            return typed;
        }

        public static T Remove<T>(MIL_ID id) where T : class
        {
            T obj = Get<T>(id);
            object removed;
            s_objects.TryRemove(id.Value, out removed);
            return obj;
        }

        public static MilBuf Buffer(MIL_ID id)
        {
            return Get<MilBuf>(id);
        }

        /// <summary>
        /// A graphics context; M_DEFAULT names the one global default context.
        /// </summary>
        public static MilGraContext Graphics(MIL_ID id)
        {
            if (id.Value == MIL.M_DEFAULT)
                return s_default_context;
            return Get<MilGraContext>(id);
        }
    }

    /// <summary>
    /// Colour and draw offset of a graphics context (MgraAlloc, MgraColor, MgraControl).
    /// </summary>
    internal sealed class MilGraContext
    {
        public double Color = MIL.M_COLOR_WHITE;
        public double OffsetX;
        public double OffsetY;
    }

    /// <summary>
    /// An image buffer. Bits 1 (one byte a pixel, 0/1), 8, 16 or 24 (packed RGB, red first).
    /// A child shares its parent's memory; an alias wraps the caller's memory. Only owned memory is freed.
    /// </summary>
    internal sealed unsafe class MilBuf
    {
        public IntPtr Data;
        public int Width;
        public int Height;
        public int Pitch;
        public int Bits;
        public bool Owned;
        public MilBuf Parent;

        public int BytesPerPixel
        {
            get { return Bits == 16 ? 2 : (Bits == 24 ? 3 : 1); }
        }

        public int MaxValue
        {
            get { return Bits == 1 ? 1 : (Bits == 16 ? 65535 : 255); }
        }

        public Size Size
        {
            get { return new Size(Width, Height); }
        }

        public static MilBuf Alloc(int width, int height, int bits)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("MIL: buffer size " + width + "x" + height + " is empty");
            MilBuf buf = new MilBuf();
            buf.Width = width;
            buf.Height = height;
            buf.Bits = bits;
            buf.Pitch = width * buf.BytesPerPixel;
            long bytes = (long)buf.Pitch * height;
            buf.Data = Marshal.AllocHGlobal(new IntPtr(bytes));
            buf.Owned = true;
            ulong* p = (ulong*)buf.Data;
            for (long i = 0; i < bytes / 8; i++)
                p[i] = 0;
            for (long i = bytes / 8 * 8; i < bytes; i++)
                ((byte*)buf.Data)[i] = 0;
            return buf;
        }

        public static MilBuf Alias(IntPtr data, int width, int height, int bits, int pitch)
        {
            MilBuf buf = new MilBuf();
            buf.Data = data;
            buf.Width = width;
            buf.Height = height;
            buf.Bits = bits;
            buf.Pitch = pitch;
            buf.Owned = false;
            return buf;
        }

        /// <summary>
        /// A child on roi; throws when roi is empty or reaches outside this buffer.
        /// </summary>
        public MilBuf Child(Rectangle roi)
        {
            if (roi.Width <= 0 || roi.Height <= 0 || roi.X < 0 || roi.Y < 0 || roi.Right > Width || roi.Bottom > Height)
                throw new ArgumentOutOfRangeException("roi", "MIL: child " + roi + " is outside the buffer " + Width + "x" + Height);
            MilBuf buf = Alias(Data + roi.Y * Pitch + roi.X * BytesPerPixel, roi.Width, roi.Height, Bits, Pitch);
            buf.Parent = this;
            return buf;
        }

        public byte* Row(int y)
        {
            return (byte*)Data + (long)y * Pitch;
        }

        /// <summary>
        /// The pixel value; for 24-bit the gray value of its colour.
        /// </summary>
        public int Get(int x, int y)
        {
            byte* p = Row(y) + x * BytesPerPixel;
            switch (Bits)
            {
                case 16: return *(ushort*)p;
                case 24: return (p[0] * 299 + p[1] * 587 + p[2] * 114 + 500) / 1000;
                default: return *p;
            }
        }

        /// <summary>
        /// Sets a plain value, clamped to the buffer's range (1-bit: non-zero is 1).
        /// </summary>
        public void Set(int x, int y, long value)
        {
            byte* p = Row(y) + x * BytesPerPixel;
            long v = Bits == 1 ? (value != 0 ? 1 : 0) : Math.Max(0, Math.Min(MaxValue, value));
            switch (Bits)
            {
                case 16: *(ushort*)p = (ushort)v; break;
                case 24: p[0] = p[1] = p[2] = (byte)v; break;
                default: *p = (byte)v; break;
            }
        }

        /// <summary>
        /// Sets a MIL colour (RGB flag or plain number) converted to this buffer's depth.
        /// </summary>
        public void SetColor(int x, int y, double color)
        {
            long c = (long)color;
            if (Bits == 24 && (c & MIL.M_RGB_FLAG) != 0)
            {
                byte* p = Row(y) + x * 3;
                p[0] = (byte)(c & 0xFF);
                p[1] = (byte)((c >> 8) & 0xFF);
                p[2] = (byte)((c >> 16) & 0xFF);
                return;
            }
            Set(x, y, ColorValue(color));
        }

        /// <summary>
        /// A MIL colour as a plain value of this buffer's depth.
        /// </summary>
        public long ColorValue(double color)
        {
            long c = (long)color;
            if ((c & MIL.M_RGB_FLAG) == 0 || c < 0 || c > 0x7FFFFFFF)
                return c;
            int r = (int)(c & 0xFF), g = (int)((c >> 8) & 0xFF), b = (int)((c >> 16) & 0xFF);
            if (Bits == 1)
                return (r | g | b) != 0 ? 1 : 0;
            if (Bits == 16 && r == 255 && g == 255 && b == 255)
                return 65535;
            return (long)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
        }

        public void Free()
        {
            if (Owned && Data != IntPtr.Zero)
                Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }
}
