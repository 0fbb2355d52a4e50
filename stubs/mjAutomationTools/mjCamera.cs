// Replacement of the maker's mjAutomationTools camera types, written for this project: a stand-in for the
// 16K line-scan camera that cuts its frames from an image file as the scan axis passes its trigger window.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using mjUtility.IniF;

namespace mjAutomationTools
{
    public class mjCamera
    {
        internal virtual void Open()
        {
        }

        internal virtual void Close()
        {
        }
    }

    /// <summary>
    /// The line-scan camera stand-in, [Camera0] of the machine file: Width and FrameHeight (pixels,
    /// as the kernel's FrameSize), PixelSizeXMM and LinePitchMM (mm per pixel across and per line
    /// along the scan, as the kernel's resolutions), SimImage (an 8-bit grey image file, relative to
    /// the machine file), SimOriginXMM and SimOriginYMM (the axis position of its pixel 0,0) and
    /// SimBackground (the grey outside it). In line-trigger mode, Live(n) arms it for n frames of the
    /// next ScanMove at the present X: frame k is cut at column (X - SimOriginXMM) / PixelSizeXMM and row
    /// (TriggerPosition - SimOriginYMM) / LinePitchMM + k * FrameHeight, and is delivered once its
    /// last line has passed, in order, on the camera's own thread.
    /// </summary>
    public class mjMono16KCamera : mjCamera
    {
        private readonly object m_lock = new object();
        private readonly mjMotionAxis m_axis_x;
        private readonly mjScanAxis m_axis_y;
        private readonly Action<string> m_log;
        private readonly int m_width;
        private readonly int m_height;
        private readonly double m_pixel_x_mm;
        private readonly double m_line_mm;
        private readonly double m_origin_x_mm;
        private readonly double m_origin_y_mm;
        private readonly byte m_background;
        private readonly byte[] m_frame;
        private byte[] m_image;
        private int m_image_width;
        private int m_image_height;
        private mjAcquisitionTriggerMode m_trigger_mode = mjAcquisitionTriggerMode.Internal;
        private int m_armed_serial = -1;
        private int m_col0;
        private int m_frames_left;
        private int m_frames_sent;
        private int m_image_id;
        private volatile bool m_is_running;
        private Thread m_thread;

        public event mjCaptureDoneEventHandler CaptureDone;

        internal mjMono16KCamera(SectionData sec, string dir, mjMotionAxis axis_x, mjScanAxis axis_y, Action<string> log)
        {
            m_axis_x = axis_x;
            m_axis_y = axis_y;
            m_log = log;
            m_width = sec["Width"].ValueInt32;
            m_height = sec["FrameHeight"].ValueInt32;
            m_pixel_x_mm = sec["PixelSizeXMM"].ValueDouble;
            m_line_mm = sec["LinePitchMM"].ValueDouble;
            m_origin_x_mm = sec["SimOriginXMM"].ValueDouble;
            m_origin_y_mm = sec["SimOriginYMM"].ValueDouble;
            m_background = (byte)sec["SimBackground"].ValueInt32;
            m_frame = new byte[m_width * m_height];
            LoadImage(mjSimPath.Combine(dir, sec["SimImage"].ValueString));
        }

        public void SetAcquisitionMode(mjAcquisitionMode mode, mjAcquisitionTriggerMode trigger_mode)
        {
            lock (m_lock)
            {
                m_trigger_mode = trigger_mode;
            }
        }

        /// <summary>
        /// Arms the camera for frame_count frames of the next ScanMove; frames still owed are dropped.
        /// </summary>
        public void Live(int frame_count)
        {
            lock (m_lock)
            {
                if (m_trigger_mode != mjAcquisitionTriggerMode.Line)
                {
                    m_log("Camera: not in line trigger mode, no frames");
                    return;
                }

                if (m_frames_left > 0)
                {
                    m_log(string.Format("Camera: {0} frames dropped", m_frames_left));
                }

                double trigger_mm, passed_mm;
                m_armed_serial = m_axis_y.GetScan(out trigger_mm, out passed_mm);
                m_col0 = (int)Math.Round((m_axis_x.PositionMM - m_origin_x_mm) / m_pixel_x_mm);
                m_frames_left = frame_count;
                m_frames_sent = 0;
            }
        }

        internal override void Open()
        {
            m_is_running = true;
            m_thread = new Thread(ThreadCapture);
            m_thread.Name = "mjMono16KCamera";
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        internal override void Close()
        {
            m_is_running = false;
            if (m_thread != null && m_thread != Thread.CurrentThread)
            {
                m_thread.Join();
            }
        }

        private void ThreadCapture()
        {
            GCHandle handle = GCHandle.Alloc(m_frame, GCHandleType.Pinned);
            try
            {
                while (m_is_running)
                {
                    while (m_is_running && NextFrame())
                    {
                        Deliver(handle.AddrOfPinnedObject());
                    }

                    Thread.Sleep(1);
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Cuts the next frame into m_frame when the armed ScanMove has passed its last line.
        /// </summary>
        private bool NextFrame()
        {
            lock (m_lock)
            {
                double trigger_mm, passed_mm;
                if (m_frames_left <= 0 || m_axis_y.GetScan(out trigger_mm, out passed_mm) != m_armed_serial + 1)
                {
                    return false;
                }

                if (passed_mm / m_line_mm < (m_frames_sent + 1) * (double)m_height - 1e-6)
                {
                    return false;
                }

                int row0 = (int)Math.Round((trigger_mm - m_origin_y_mm) / m_line_mm) + m_frames_sent * m_height;
                for (int r = 0; r < m_height; r++)
                {
                    int y = row0 + r;
                    for (int c = 0; c < m_width; c++)
                    {
                        int x = m_col0 + c;
                        bool inside = y >= 0 && y < m_image_height && x >= 0 && x < m_image_width;
                        m_frame[r * m_width + c] = inside ? m_image[y * m_image_width + x] : m_background;
                    }
                }

                m_frames_sent++;
                m_frames_left--;
                return true;
            }
        }

        private void Deliver(IntPtr ptr)
        {
            try
            {
                if (CaptureDone != null)
                {
                    CaptureDone(this, new mjCaptureDoneEventArgs(m_image_id++, m_width, m_height, m_width, ptr));
                }
            }
            catch (Exception ex)
            {
                m_log(string.Format("Camera: capture handler failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Loads the image file as 8-bit grey (the mean of R, G and B).
        /// </summary>
        private void LoadImage(string path)
        {
            m_image = new byte[0];
            if (!File.Exists(path))
            {
                m_log(string.Format("Camera: no image {0}, frames are background", path));
                return;
            }

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (Bitmap bmp = new Bitmap(stream))
            {
                m_image_width = bmp.Width;
                m_image_height = bmp.Height;
                m_image = new byte[m_image_width * m_image_height];
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, m_image_width, m_image_height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] row = new byte[m_image_width * 4];
                for (int y = 0; y < m_image_height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < m_image_width; x++)
                    {
                        m_image[y * m_image_width + x] = (byte)((row[4 * x] + row[4 * x + 1] + row[4 * x + 2]) / 3);
                    }
                }

                bmp.UnlockBits(data);
            }
        }
    }

    public enum mjAcquisitionMode
    {
        Continuous,
    }

    public enum mjAcquisitionTriggerMode
    {
        Internal,
        Line,
    }

    public delegate void mjCaptureDoneEventHandler(object sender, mjCaptureDoneEventArgs e);

    public class mjCaptureDoneEventArgs : EventArgs
    {
        public mjCaptureDoneEventArgs(int image_id, int image_width, int image_height, int image_pitch, IntPtr image_ptr)
        {
            ImageID = image_id;
            ImageWidth = image_width;
            ImageHeight = image_height;
            ImagePitch = image_pitch;
            ImagePtr = image_ptr;
        }

        public int ImageHeight { get; }
        public int ImageID { get; }
        public int ImagePitch { get; }
        public IntPtr ImagePtr { get; }
        public int ImageWidth { get; }
    }
}
