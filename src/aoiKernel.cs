/*
 * Runs an automated optical inspection pipeline for panels that are imaged as a grid of frames,
 * with strips along X and frame rows along Y. Initial reads kernel settings from an INI file,
 * allocates one tall MIL image per strip and starts the worker threads. AddFrame copies each
 * camera frame into its strip image and queues it. ThreadProcessFrame turns queued frames into
 * queued pieces once a piece's rows are present, and the inspect threads align each piece by
 * fiducial matching and then run the layer, short, edge, line-width and line-distance checks.
 * ThreadCheckInspectState raises InspectDone when every piece is marked inspected; the threads
 * share state through m_proc_panel flags and two Monitor-guarded queues, and PrepareInspect resets
 * that state per panel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Collections.Generic;

using System.Threading;
using System.Runtime.InteropServices;

using Matrox.MatroxImagingLibrary;


using mjUtility.IniF;
using mjUtility.GEO;
using mjUtility.FS;

using mjMILUtility;

namespace AOIKernel
{
    /// <summary>
    /// One instance owns the strip images, both work queues and all worker threads. Initial creates
    /// them in online mode and Close joins the threads and frees the MIL memory, so the two calls
    /// bracket every other use of the image buffers.
    /// </summary>
    public class aoiKernel
    {
        private const string m_info_version = "1.0.0.0";

        /// <summary>
        /// These defaults hold only until Initial reads the Kernel section of the setting file.
        /// With m_online false, Initial stops before MIL is started, so no buffers exist, no
        /// threads run and AddFrame and Close return at once.
        /// </summary>
        private bool m_online = true;
        private bool m_is_ignore_insp = false;
        private bool m_debug = false;
        private int m_thread_num = 1;
        /// <summary>
        /// Width and height of one camera frame in pixels. A strip image is FrameSize.Width wide
        /// and FrameSize.Height times m_frame_max_y_num tall, so the defaults give 16384 by 50000
        /// bytes, about 819 MB per strip.
        /// </summary>
        private Size m_frame_size = new Size(16384, 1000);
        /// <summary>
        /// When set, odd-numbered strips (frame_x 1, 3, ...) arrive upside down; AddFrame flips
        /// their frames and ProcessFrame reverses its queuing test for them.
        /// </summary>
        private bool m_frame_reverse_y = false;
        /// <summary>
        /// Only copied into the recipe by InitialRecipe; the kernel itself does not read it.
        /// </summary>
        private int m_frame_border_size = 3000;
        /// <summary>
        /// Millimetres per pixel; Initial also pushes both values into the static aoiProcess
        /// settings and InitialRecipe copies them into the recipe.
        /// </summary>
        private float m_resolution_x_mm = 0.005f;
        private float m_resolution_y_mm = 0.005f;
        /// <summary>
        /// Upper bounds that size m_mil_image_buffer and m_image_buffer; SetBuffer and DumpBuffer
        /// clamp or reject frame indexes against them.
        /// </summary>
        private int m_frame_max_x_num = 5;
        private int m_frame_max_y_num = 50;
        private Thread m_thread_learn_data = null;
        private Thread m_thread_process_frame = null;
        private Thread m_thread_panel_align = null;
        private Thread[] m_thread_inspects = null;
        private Thread m_thread_check_inspect_state = null;
        /// <summary>
        /// Polled by every worker loop and set only by Close; Initial clears it before starting
        /// threads so a second Initial after Close restarts the loops.
        /// </summary>
        private bool m_is_stop = false;
        /// <summary>
        /// Latch so InspectDone fires once per panel; ThreadCheckInspectState sets it and
        /// PrepareInspect clears it for the next panel.
        /// </summary>
        private bool m_is_inspect_done_triggered = false;

        private aoiRecipe m_recipe = null;
        /// <summary>
        /// Producer is AddFrame on the caller's thread and consumer is ThreadProcessFrame; both
        /// lock the queue object itself with Monitor for the enqueue and dequeue only.
        /// </summary>
        private Queue<aoiFrameItem> m_frame_queue = new Queue<aoiFrameItem>();
        /// <summary>
        /// Filled by ProcessFrame and drained by the m_thread_num inspect threads, again locking on
        /// the queue object; a piece is enqueued once because its IsProcessed flag is set first.
        /// </summary>
        private Queue<aoiProcessStripPieceItem> m_piece_queue = new Queue<aoiProcessStripPieceItem>();
        /// <summary>
        /// One 8-bit MIL image per strip, with frame row y stored at rows y*FrameSize.Height up to
        /// the next multiple; pattern matching and all piece inspection run directly on these
        /// images.
        /// </summary>
        private MIL_ID[] m_mil_image_buffer = null;
        /// <summary>
        /// BitmapData views, one per frame cell, whose Scan0 points into the matching band of the
        /// parent strip image; they stay usable only while that strip image exists and Close nulls
        /// them after freeing it.
        /// </summary>
        private BitmapData[,] m_image_buffer = null;
        /// <summary>
        /// Written by Initial, InitialCAMData and every worker catch block without locking, so with
        /// several threads it holds whichever message was written last.
        /// </summary>
        private string m_last_error = "";
        /// <summary>
        /// Panel state shared by all threads: IsFrameStart, IsPanelAlignDone and IsFrameEnd flags,
        /// the strip and piece arrays, the defect list and the result summary.
        /// </summary>
        private aoiProcessPanel m_proc_panel = new aoiProcessPanel();
        private aoiProcessParam m_proc_param = new aoiProcessParam();
        // Each inspect thread times its own piece.
        [ThreadStatic] private static DateTime m_timer_start;
        /// <summary>
        /// Time of the last checkpoint on the current thread; TimerDump measures the lap from here
        /// and then moves it forward.
        /// </summary>
        [ThreadStatic] private static DateTime m_timer_temp;
        /// <summary>
        /// Sum of edge-inspection laps from all inspect threads for one panel, added under
        /// lock(this), cleared by PrepareInspect and printed when the panel finishes.
        /// </summary>
        private double m_edge_time_sec = 0;

        /// <summary>
        /// All three events are raised on worker threads, not on the thread that called Initial, so
        /// handlers that touch UI must marshal back themselves.
        /// </summary>
        public event EventHandler LearnDataDone = null;
        public event EventHandler InspectDone = null;
        public event EventHandler SystemError = null;

        public bool Online { get { return m_online; } }
        public bool Debug { get { return m_debug; } }
        /// <summary>
        /// When true, ProcessPiece skips fiducial matching and every inspection step, marks the
        /// piece aligned and only computes its regions, so pieces still count as inspected.
        /// </summary>
        public bool IsIgnoreInsp { get { return m_is_ignore_insp; } set { m_is_ignore_insp = value; } }
        public Size FrameSize { get { return m_frame_size; } }
        public bool FrameReverseY { get { return m_frame_reverse_y; } }
        public int FrameBorderSize { get { return m_frame_border_size; } }
        public float ResolutionXMM { get { return m_resolution_x_mm; } }
        public float ResolutionYMM { get { return m_resolution_y_mm; } }
        public int FrameMaxXNum { get { return m_frame_max_x_num; } }
        public int FrameMaxYNum { get { return m_frame_max_y_num; } }
        public string LastError { get { return m_last_error; } }
        public aoiRecipe Recipe { get { return m_recipe; } }
        public aoiProcessPanel ProcPanel { get { return m_proc_panel; } }
        public aoiProcessParam ProcParam { get { return m_proc_param; } }
        /// <summary>
        /// Null until Initial succeeds in online mode; each element describes one frame cell of
        /// FrameSize inside a strip image.
        /// </summary>
        public BitmapData[,] ImageBuffer { get { return m_image_buffer; } }

        /// <summary>
        /// Linking the shared parameter object here lets changes made through ProcParam reach the
        /// panel without another call.
        /// </summary>
        public aoiKernel()
        {
            m_proc_panel.ProcessParam = m_proc_param;
        }

        /// <summary>
        /// Returns false with LastError set when the file cannot be loaded or the MIL license check
        /// fails. On success in online mode it leaves the strip images allocated and five kinds of
        /// worker thread running, which only Close stops.
        /// </summary>
        public bool Initial(string setting_file)
        {
            //--- Load setting file
            IniFile file = new IniFile();
            if (!file.Load(setting_file))
            {
                m_last_error = "设定档读取异常!";
                return false;
            }
            //--- Kernel parameter
            SectionData sec = file["Kernel"];
            m_online = sec["Online"].ValueBoolean;
            m_debug = sec["Debug"].ValueBoolean;
            m_thread_num = sec["ThreadNum"].ValueInt32;
            m_frame_size = sec["FrameSize"].ValueSize;
            m_frame_reverse_y = sec["FrameReverseY"].ValueBoolean;
            m_frame_border_size = sec["FrameBorderSize"].ValueInt32;
            m_resolution_x_mm = sec["ResolutionXMM"].ValueSingle;
            m_resolution_y_mm = sec["ResolutionYMM"].ValueSingle;
            m_frame_max_x_num = sec["FrameMaxXNum"].ValueInt32;
            m_frame_max_y_num = sec["FrameMaxYNum"].ValueInt32;

            //--- Init ProcessSetting
            aoiProcess.ResolutionXMM = m_resolution_x_mm;
            // Both static resolutions are set before the offline check below, so offline callers
            // of aoiProcess still see the configured scale.
            aoiProcess.ResolutionYMM = m_resolution_y_mm;

            // Offline mode ends here: MIL is not initialised, buffers stay null and no threads are
            // started.
            if (!m_online) return true;

            //--- Init MIL
            MilKernel.Initial();
            // MilKernel.Initial has already run at this point, so a license failure returns false
            // with MIL started but with no buffers or threads created.
            if (!MilKernel.ExamLicense())
            {
                m_last_error = "MIL license error!";
                return false;
            }

            //--- Init MIL Image Buffer
            m_mil_image_buffer = new MIL_ID[m_frame_max_x_num];
            // One allocation per strip up to the configured maximum, each holding every frame row
            // of that strip stacked vertically.
            for (int x = 0; x < m_frame_max_x_num; x++)
            {
                // Height is frame height times the maximum row count, for example 1000 * 50 =
                // 50000 rows, whatever number of rows a recipe actually uses.
                m_mil_image_buffer[x] = MilBuffer.AllocImage8(new Size(m_frame_size.Width, m_frame_size.Height * m_frame_max_y_num));
            }

            //--- Init Image buffer
            m_image_buffer = new BitmapData[m_frame_max_x_num, m_frame_max_y_num];
            for (int x = 0; x < m_frame_max_x_num; x++)
            {
                for (int y = 0; y < m_frame_max_y_num; y++)
                {
                    m_image_buffer[x, y] = new BitmapData();
                    m_image_buffer[x, y].PixelFormat = PixelFormat.Format8bppIndexed;
                    m_image_buffer[x, y].Width = m_frame_size.Width;
                    m_image_buffer[x, y].Height = m_frame_size.Height;

                    // Band of the strip image that frame row y occupies; with a frame height of
                    // 1000, y = 3 covers rows 3000 to 3999.
                    Rectangle roi = new Rectangle(0, y * m_frame_size.Height, m_frame_size.Width, m_frame_size.Height);
                    MIL_ID mil_buffer = MilBuffer.AttachROI(m_mil_image_buffer[x], roi);
                    MilImageData mil_data = new MilImageData(mil_buffer);
                    // Scan0 and Stride are taken from the child buffer, so they address the parent
                    // strip memory at the band's first row.
                    m_image_buffer[x, y].Scan0 = mil_data.Scan0;
                    m_image_buffer[x, y].Stride = mil_data.Stride;

                    // Only the child descriptor is freed here; the address just copied belongs to
                    // the parent strip image, which lives until Close.
                    MIL.MbufFree(mil_buffer);
                }
            }

            // Cleared before any thread starts so loops begun by a later Initial do not exit
            // immediately after an earlier Close.
            m_is_stop = false;
            m_thread_process_frame = new Thread(ThreadProcessFrame);
            m_thread_process_frame.Name = "ThreadProcessFrame";
            m_thread_process_frame.Priority = ThreadPriority.Normal;
            m_thread_process_frame.Start();

            m_thread_panel_align = new Thread(ThreadPanelAlign);
            m_thread_panel_align.Name = "ThreadPanelAlign";
            m_thread_panel_align.Priority = ThreadPriority.Normal;
            m_thread_panel_align.Start();

            // m_thread_num comes from the ThreadNum key; each inspect thread is started with its
            // index as its parameter.
            m_thread_inspects = new Thread[m_thread_num];
            for (int i = 0; i < m_thread_inspects.Length; i++)
            {
                m_thread_inspects[i] = new Thread(ThreadInspect);
                m_thread_inspects[i].Name = string.Format("ThreadInspect #{0}", i);
                m_thread_inspects[i].Priority = ThreadPriority.Normal;
                m_thread_inspects[i].Start(i);
            }

            // Started last; it only watches flags on m_proc_panel and fires InspectDone once all
            // pieces are marked inspected.
            m_thread_check_inspect_state = new Thread(ThreadCheckInspectState);
            m_thread_check_inspect_state.Name = "ThreadCheckInspectState";
            m_thread_check_inspect_state.Priority = ThreadPriority.Normal;
            m_thread_check_inspect_state.Start();

            return true;
        }

        /// <summary>
        /// Stops and joins every worker thread before freeing MIL memory, because the threads read
        /// the strip images until they exit.
        /// </summary>
        public void Close()
        {
            // Offline instances have no threads or MIL state to release.
            if (!m_online) return;

            // Each worker loop checks this flag; ThreadProcessFrame exits only once its queue is
            // empty, so frames already queued are still processed before its Join returns.
            m_is_stop = true;
            // Joins are unbounded waits; each loop must see m_is_stop before Close can continue.
            if (m_thread_process_frame != null) m_thread_process_frame.Join();
            if (m_thread_panel_align != null) m_thread_panel_align.Join();
            if (m_thread_inspects != null) 
            {
                for (int i = 0; i < m_thread_inspects.Length; i++)
                {
                    m_thread_inspects[i].Join();
                }
            }
            if (m_thread_check_inspect_state != null) m_thread_check_inspect_state.Join();

            //--- Free mil image buffer
            if (m_mil_image_buffer != null)
            {
                // Strip images are freed one by one and their handles reset to M_NULL so later
                // calls see released handles rather than stale ones.
                for (int x = 0; x < m_frame_max_x_num; x++)
                {
                    MIL.MbufFree(m_mil_image_buffer[x]);
                    m_mil_image_buffer[x] = MIL.M_NULL;
                }
            }

            //--- Clear Image buffer
            if (m_image_buffer != null)
            {
                // The views point into memory freed just above, so they are dropped rather than
                // left pointing at it.
                for (int x = 0; x < m_frame_max_x_num; x++)
                {
                    for (int y = 0; y < m_frame_max_y_num; y++)
                    {
                        m_image_buffer[x, y] = null;
                    }
                }
            }

            {// MIL Release
                // Released after every buffer above has been freed.
                MilKernel.Release();
            }
        }

        /// <summary>
        /// Stores the reference only. InitialRecipe, InitialCAMData, InitialInspectParam, AddFrame
        /// and ProcessPiece all dereference m_recipe, so a recipe must be linked before any of them
        /// runs.
        /// </summary>
        public void LinkRecipe(aoiRecipe recipe)
        {
            m_recipe = recipe;
        }

        /// <summary>
        /// Resets the linked recipe and stamps it with this kernel's resolution and frame geometry
        /// so recipe coordinates match the strip image layout, then applies the caller's name and
        /// panel dimensions.
        /// </summary>
        public void InitialRecipe(string name, float pnl_width_mm, float pnl_height_mm, float pnl_thickness_mm)
        {
            //--- init default
            m_recipe.Reset();
            m_recipe.ResolutionXMM = m_resolution_x_mm;
            m_recipe.ResolutionYMM = m_resolution_y_mm;
            m_recipe.FrameSize = m_frame_size;
            m_recipe.FrameReverseY = m_frame_reverse_y;
            m_recipe.FrameBorderSize = m_frame_border_size;

            m_recipe.Name = name;
            m_recipe.PanelWidthMM = pnl_width_mm;
            m_recipe.PanelHeightMM = pnl_height_mm;
            m_recipe.PanelThicknessMM = pnl_thickness_mm;
        }

        /// <summary>
        /// The CAM name is stored even when loading fails; on failure the loader's error text is
        /// copied into LastError and false is returned.
        /// </summary>
        public bool InitialCAMData(string path, string name)
        {
            bool is_ok = m_recipe.CAMData.LoadCAM(path, name, true, true);
            m_recipe.CAMName = name;
            if (!is_ok) m_last_error = m_recipe.CAMData.LastError;

            return is_ok;
        }

        public void InitialInspectParam(string def_param_file)
        {
            m_recipe.InspectParam.Load(def_param_file);
        }

        /// <summary>
        /// Must run before the first frame of each panel: it zeroes the edge timer and resets panel
        /// state and results, and only then clears the done latch so ThreadCheckInspectState cannot
        /// fire for the new panel on stale results.
        /// </summary>
        public void PrepareInspect()
        {
            m_edge_time_sec = 0;
            m_proc_panel.PrepareInspect();
            m_proc_panel.ResetResult();

            m_is_inspect_done_triggered = false;
        }

        /// <summary>
        /// Each call starts a new learning thread and keeps only the latest in m_thread_learn_data.
        /// The first element of param_ary must be a boxed aoiLearnType, because the thread unboxes
        /// it.
        /// </summary>
        public void LearnData(params object[] param_ary)
        {
            m_thread_learn_data = new Thread(ThreadLearnData);
            m_thread_learn_data.Name = "ThreadLearnData";
            m_thread_learn_data.Priority = ThreadPriority.Normal;
            m_thread_learn_data.Start(param_ary);
        }

        /// <summary>
        /// Delegates to the panel, which holds the merged defect list and the summary produced by
        /// UpdateResult.
        /// </summary>
        public void DumpResult(string result_path, int pnl_id)
        {
            m_proc_panel.DumpResult(result_path, pnl_id);
        }

        /// <summary>
        /// Exports frame cells of the strip images as separate files. Counts are clamped to the
        /// buffer maxima, and only Bmp and Tiff are exported; any other format returns after the
        /// directory step. It uses the strip images, so it depends on Initial having run in online
        /// mode.
        /// </summary>
        public void DumpBuffer(string tar_path, int frame_x_num, int frame_y_num, ImageFormat format)
        {
            FileSystem.CreateEmptyDirectory(tar_path);

            // Clamping lets callers pass larger counts, such as the recipe's grid, without leaving
            // the buffer arrays.
            frame_x_num = Math.Min(frame_x_num, m_frame_max_x_num);
            frame_y_num = Math.Min(frame_y_num, m_frame_max_y_num);

            string ext = "";
            long mil_attr = 0;
            // The extension and the MIL file-format constant are chosen together so the file name
            // matches its content.
            if (format == ImageFormat.Bmp)
            {
                ext = "bmp";
                mil_attr = MIL.M_BMP;
            }
            else if (format == ImageFormat.Tiff)
            {
                ext = "tif";
                mil_attr = MIL.M_TIFF;
            }
            else
                return;

            // Each file holds one frame-sized band taken through a temporary child buffer, which
            // is freed right after export.
            for (int x = 0; x < frame_x_num; x++)
            {
                for (int y = 0; y < frame_y_num; y++)
                {
                    Rectangle roi = new Rectangle(0, y * m_frame_size.Height, m_frame_size.Width, m_frame_size.Height);
                    MIL_ID mil_buffer = MilBuffer.AttachROI(m_mil_image_buffer[x], roi);
                    // Names use two-digit indexes, so strip 1, row 3 gives "Frame_X01_Y03.bmp"
                    // inside tar_path.
                    MIL.MbufExport(string.Format("{0}\\Frame_X{1:00}_Y{2:00}.{3}", tar_path, x, y, ext), mil_attr, mil_buffer);
                    MIL.MbufFree(mil_buffer);
                }
            }
        }

        /// <summary>
        /// Writes a caller image straight into one frame cell through its BitmapData view,
        /// bypassing the frame queue and inspection. Out-of-range indexes and a size that differs
        /// from the cell return silently.
        /// </summary>
        public void SetBuffer(int frame_x, int frame_y, IntPtr img_ptr, int img_w, int img_h, int img_pitch)
        {
            if (frame_x < 0 || frame_x >= m_frame_max_x_num) return;
            if (frame_y < 0 || frame_y >= m_frame_max_y_num) return;

            BitmapData dst_data = m_image_buffer[frame_x, frame_y];
            // Width and height must equal the cell exactly; there is no scaling or partial copy.
            if (img_w != dst_data.Width || img_h != dst_data.Height) return;

            // With equal pitch the whole cell is one contiguous block of Stride * Height bytes,
            // copied in a single pass through a managed array.
            if (img_pitch == dst_data.Stride)
            {
                byte[] byte_ary = new byte[dst_data.Stride * dst_data.Height];
                Marshal.Copy(img_ptr, byte_ary, 0, byte_ary.Length);
                Marshal.Copy(byte_ary, 0, dst_data.Scan0, byte_ary.Length);
            }
            else
            {
                // Otherwise rows are copied one at a time: the source advances by img_pitch and
                // the destination by Stride. With pitch 16400 and stride 16384, row 2 is read at
                // byte 32800 and written at byte 32768.
                for (int y = 0; y < img_h; y++)
                {
                    byte[] byte_ary = new byte[img_w];
                    Marshal.Copy(IntPtr.Add(img_ptr, y * img_pitch), byte_ary, 0, byte_ary.Length);

                    IntPtr dst_ptr = IntPtr.Add(dst_data.Scan0, y * dst_data.Stride);
                    Marshal.Copy(byte_ary, 0, dst_ptr, byte_ary.Length);
                }
            }
        }

        /// <summary>
        /// Fills every allocated strip image with black; it does nothing before Initial or in
        /// offline mode.
        /// </summary>
        public void ClearBuffer()
        {
            if (m_mil_image_buffer != null)
            {
                for (int x = 0; x < m_frame_max_x_num; x++)
                {
                    MIL.MbufClear(m_mil_image_buffer[x], MIL.M_COLOR_BLACK);
                }
            }
        }

        /// <summary>
        /// Called once per camera frame. It makes an owned copy of the caller's pixels, flips it
        /// for reversed strips, writes it into its band of the strip image and queues it for
        /// ThreadProcessFrame. Offline instances ignore frames.
        /// </summary>
        public void AddFrame(int frame_x, int frame_y, IntPtr img_ptr, int img_w, int img_h, int img_pitch)
        {
            if (!m_online) return;

            // Only odd strips are reversed: with m_frame_reverse_y set, frame_x = 1 flips and
            // frame_x = 2 does not.
            bool is_frame_reverse_y = m_frame_reverse_y && frame_x % 2 == 1;

            //--- Create frame info
            aoiFrameItem frame = new aoiFrameItem();
            frame.PanelID = 0;
            frame.FrameXID = frame_x;
            frame.FrameYID = frame_y;
            frame.FrameXPriorityID = frame_x;
            // The priority id counts rows in scan order, so on a reversed strip with FrameNumY =
            // 10, frame_y 0 gets priority 9 and frame_y 9 gets priority 0. ThreadProcessFrame uses
            // priority (0,0) as panel start and the last priority pair as panel end.
            frame.FrameYPriorityID = is_frame_reverse_y ? m_recipe.FrameNumY - 1 - frame_y : frame_y;

            //--- Create frame image
            frame.MILFrameImage8 = CreateFrameImage(new Size(img_w, img_h), img_pitch, img_ptr);
            // The flip happens before the copy below, so the strip image always holds upright
            // pixels.
            if (is_frame_reverse_y) MIL.MimFlip(frame.MILFrameImage8, frame.MILFrameImage8, MIL.M_FLIP_VERTICAL, MIL.M_NULL);

          //--- Copy source to buffer
            Rectangle roi = new Rectangle(0, frame_y * img_h, img_w, img_h);
            // The band starts at frame_y * img_h, so frame_y = 2 with 1000-row frames fills rows
            // 2000 to 2999 of the strip.
            MIL_ID buffer_img = MilBuffer.AttachROI(m_mil_image_buffer[frame_x], roi);

            // The frame keeps its own MIL image as well; ThreadProcessFrame releases it after
            // processing, while the strip copy stays for inspection.
            MIL.MbufCopy(frame.MILFrameImage8, buffer_img);
            MIL.MbufFree(buffer_img);

            //--- Put to the queue
            Monitor.Enter(m_frame_queue);
            // The lock is held only for the enqueue, so a camera callback is not blocked by frame
            // processing.
            m_frame_queue.Enqueue(frame);
            Monitor.Exit(m_frame_queue);
        }

        private void ThreadLearnData(object param_ary)
        {
            // The first element is unboxed to aoiLearnType; any other type there throws
            // InvalidCastException on this thread.
            aoiLearnType learn_type = (aoiLearnType)((object[])param_ary)[0];

            // The event is raised on the learning thread once this method's work is done.
            if (LearnDataDone != null)
            {
                LearnDataDone(this, new EventArgs());
            }
        }

        /// <summary>
        /// Single consumer of the frame queue. For each frame it updates the panel's start and end
        /// flags around ProcessFrame; when the queue is empty it either exits on m_is_stop or
        /// sleeps briefly.
        /// </summary>
        private void ThreadProcessFrame()
        {
            do
            {
                // Get frame data to process
                aoiFrameItem frame = null;
                // The lock covers only the dequeue, so AddFrame can keep queuing while a frame is
                // being processed.
                Monitor.Enter(m_frame_queue);
                if (m_frame_queue.Count > 0)
                    frame = m_frame_queue.Dequeue();
                Monitor.Exit(m_frame_queue);

                if (frame != null)
                {
                    // Priority (0,0) is the first frame in scan order; setting IsFrameStart
                    // releases the align thread and, after alignment, the inspect threads.
                    if (frame.FrameXPriorityID == 0 && frame.FrameYPriorityID == 0)
                    {
                        m_proc_panel.IsFrameStart = true;
                    }

                    try
                    {
                        // A failure in one frame is logged and reported through SystemError, and
                        // the loop continues with the next frame.
                        ProcessFrame(frame);
                    }
                    catch(Exception err)
                    {
                        m_last_error = err.Message;
                        mjUtility.LogF.ExceptionDump.DumpToFile(err);
                        if (SystemError != null) SystemError(this, new EventArgs());
                    }

                    // End detection needs the panel's recipe; when the frame holds the last
                    // priority in both directions, IsFrameEnd lets ThreadCheckInspectState start
                    // checking pieces.
                    if (m_proc_panel.Recipe != null &&
                        frame.FrameXPriorityID == m_proc_panel.Recipe.FrameNumX - 1 &&
                        frame.FrameYPriorityID == m_proc_panel.Recipe.FrameNumY - 1)
                    {
                        m_proc_panel.IsFrameEnd = true;
                    }
                    // Releases the frame's own image even after a failure; the strip image still
                    // holds the pixels.
                    frame.Release();
                }
                else
                {
                    // Stop is honoured only when the queue is empty, which drains pending frames
                    // before exit.
                    if (m_is_stop) break;

                    // Short idle sleep keeps frame latency low compared with the 33 ms polls of
                    // the other threads.
                    Thread.Sleep(3);
                }
            }
            while (true);
        }

        /// <summary>
        /// Polls every 33 ms and runs the alignment step once per panel, after the first frame
        /// arrives and until IsPanelAlignDone is set.
        /// </summary>
        private void ThreadPanelAlign()
        {
            do
            {
                if (m_proc_panel.IsFrameStart && !m_proc_panel.IsPanelAlignDone)
                {
                    ProcessPanelAlign();
                }

                Thread.Sleep(33);
            }
            while (!m_is_stop);
        }

        /// <summary>
        /// Inspect worker: it waits until the panel has started and alignment is done, then takes
        /// pieces from the shared queue and inspects them. The thread_id argument is not read in
        /// this body.
        /// </summary>
        private void ThreadInspect(object thread_id)
        {
            do
            {
                // Until both flags are set no piece is taken, even if ProcessFrame has already
                // queued some.
                if (!m_proc_panel.IsFrameStart || !m_proc_panel.IsPanelAlignDone)
                {
                    if (m_is_stop) break;
                    Thread.Sleep(33);
                    continue;
                }
                // Stop is also checked while the panel is active, so pieces still in the queue may
                // be left uninspected when Close runs.
                if (m_is_stop) break;

                // Get piece data to inspect
                aoiProcessStripPieceItem piece = null;
                // As with frames, the lock covers only the dequeue; inspection runs outside it so
                // several threads can work at once.
                Monitor.Enter(m_piece_queue);
                if (m_piece_queue.Count > 0)
                    piece = m_piece_queue.Dequeue();
                Monitor.Exit(m_piece_queue);

                // With an empty queue the loop returns straight to the flag checks without
                // sleeping.
                if (piece != null)
                {
                    try
                    {
                        ProcessPiece(piece);
                    }
                    catch (Exception err)
                    {
                        m_last_error = err.Message;
                        mjUtility.LogF.ExceptionDump.DumpToFile(err);
                        if (SystemError != null) SystemError(this, new EventArgs());
                    }
                    // Marked inspected even after an exception, so a failing piece does not keep
                    // ThreadCheckInspectState from finishing the panel.
                    piece.IsInspected = true;
                }
            }
            while (true);
        }

        /// <summary>
        /// Every 33 ms, once the panel has started and ended and InspectDone has not fired yet,
        /// checks whether all pieces are inspected; if so it builds the panel result and raises
        /// InspectDone.
        /// </summary>
        private void ThreadCheckInspectState()
        {
            do
            {
                // IsFrameEnd guards against firing early: pieces from frames not yet processed are
                // not queued and still show IsInspected false.
                if (m_proc_panel.IsFrameStart && m_proc_panel.IsFrameEnd && !m_is_inspect_done_triggered)
                {
                    bool is_all_done = true;
                    // The inner break only leaves the current strip; the outer loop keeps
                    // scanning, but is_all_done cannot become true again.
                    for (int i = 0; i < m_proc_panel.StripAry.Length; i++)
                    {
                        aoiProcessStripItem strip = m_proc_panel.StripAry[i];
                        for (int j = 0; j < strip.StripPieceAry.Length; j++)
                        {
                            if (!strip.StripPieceAry[j].IsInspected)
                            {
                                is_all_done = false;
                                break;
                            }
                        }
                    }
                    if (is_all_done)
                    {
                        // Latched before the summary so InspectDone fires once even if
                        // UpdateResult throws.
                        m_is_inspect_done_triggered = true;

                        //--- Do summary once all piece were inspected!
                        try
                        {
                            m_proc_panel.UpdateResult();
                        }
                        catch (Exception err)
                        {
                            m_last_error = err.Message;
                            mjUtility.LogF.ExceptionDump.DumpToFile(err);
                            if (SystemError != null) SystemError(this, new EventArgs());
                        }

                        // Prints the summed edge-inspection time collected by all inspect threads
                        // for this panel.
                        Console.WriteLine("{0}, {1}sec", "Edge inspect time", m_edge_time_sec);

                        //--- Fire the event to user
                        if (InspectDone != null) InspectDone(this, new EventArgs());
                    }
                }

                // Loop exits on the next poll after Close sets m_is_stop.
                Thread.Sleep(33);
            }
            while (!m_is_stop);
        }

        /// <summary>
        /// Wraps the caller's memory in a temporary MIL buffer that points at it, copies into a
        /// newly allocated 8-bit buffer and frees the wrapper, so the caller may reuse its memory
        /// once AddFrame returns. The returned buffer is owned by the frame item.
        /// </summary>
        private MIL_ID CreateFrameImage(Size img_size, int pitch, IntPtr img_ptr)
        {
            Rectangle roi = new Rectangle(0, 0, img_size.Width, img_size.Height);
            MIL_ID mil_img_alias = MIL.M_NULL;
            MIL_ID mil_img = MIL.M_NULL;
            const long TARGET_ATTRIBUTE = MIL.M_IMAGE + MIL.M_PROC;

            // The pointer is passed as an unsigned address, with pitch as the row step for the
            // caller's layout.
            MIL.MbufCreate2d(MIL.M_DEFAULT_HOST, roi.Width, roi.Height, 8, TARGET_ATTRIBUTE, MIL.M_HOST_ADDRESS, pitch, (ulong)(long)img_ptr, ref mil_img_alias);
            // Same size and attributes as the wrapper, but with MIL-owned memory that outlives the
            // caller's buffer.
            MIL.MbufAlloc2d(MIL.M_DEFAULT_HOST, roi.Width, roi.Height, 8, TARGET_ATTRIBUTE, ref mil_img);
            MIL.MbufCopy(mil_img_alias, mil_img);
            // Only the wrapper descriptor is freed; the caller's memory is untouched.
            MIL.MbufFree(mil_img_alias);

            return mil_img;
        }

        /// <summary>
        /// Sets both flags immediately with no image work, so inspection starts as soon as the
        /// first frame sets IsFrameStart.
        /// </summary>
        private void ProcessPanelAlign()
        {
            m_proc_panel.IsPanelAlign = true;
            m_proc_panel.IsPanelAlignDone = true;
        }

        /// <summary>
        /// Distribute the inspection content in this frame to each piece
        /// </summary>
        private void ProcessFrame(aoiFrameItem frame)
        {
            // img_reg is the span this frame covers inside the strip buffer. A reversed strip
            // arrives from its bottom row up.
            Rectangle img_reg = new Rectangle(0, frame.FrameYID * m_frame_size.Height, m_frame_size.Width, m_frame_size.Height);
            // Same reversal rule as AddFrame, so both methods agree on which strips arrive
            // bottom-up.
            bool is_frame_reverse_y = m_frame_reverse_y && frame.FrameXID % 2 == 1;
            // Without a strip array nothing is queued and no pieces can be inspected for this
            // frame.
            if (m_proc_panel.StripAry != null)
            {
                // FrameXID selects the strip; pieces of other strips are not touched by this
                // frame.
                aoiProcessStripItem strip = m_proc_panel.StripAry[frame.FrameXID];
                for (int x = 0; x < strip.StripPieceAry.Length; x++)
                {
                    aoiProcessStripPieceItem pcs_item = strip.StripPieceAry[x];
                    if (!pcs_item.IsProcessed)
                    {
                        // A piece is queued once the frame that holds its bottom (its top on a
                        // reversed strip) has arrived, or on the strip's last frame whatever its
                        // position. The flag stops it from being queued twice.
                        if ((is_frame_reverse_y ? pcs_item.StripPieceSearchRoi.Top >= img_reg.Top : pcs_item.StripPieceSearchRoi.Bottom <= img_reg.Bottom) || frame.FrameYPriorityID >= m_proc_panel.Recipe.FrameNumY - 1)
                        {
                            // Example for a normal strip: a piece whose search region ends at row
                            // 2500 is not queued by frame 1 (rows 1000 to 1999) but is queued by
                            // frame 2 (rows 2000 to 2999). The flag is set before the enqueue so a
                            // later frame cannot queue it again.
                            pcs_item.IsProcessed = true;
                            Monitor.Enter(m_piece_queue);
                            m_piece_queue.Enqueue(pcs_item);
                            Monitor.Exit(m_piece_queue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process the piece's alignment and inspection
        /// </summary>
        private void ProcessPiece(aoiProcessStripPieceItem pcs_item)
        {
            // Two phases: first fiducial alignment fills the piece's offset table and matched
            // region, then masks are drawn from recipe contours mapped through that table and the
            // enabled inspections run; defects are merged and appended to the shared panel list.
            aoiInspectParam p = m_proc_panel.InspectParam;

            // The whole strip image as used by the recipe, for example 16384 by 10000 when
            // FrameNumY is 10; fiducial searches and the piece region are clipped to it.
            Rectangle mil_frame_img_roi = new Rectangle(0, 0, m_frame_size.Width, m_frame_size.Height * m_recipe.FrameNumY);
            Rectangle mil_pcs_test_roi = new Rectangle(0, 0, pcs_item.StripPieceRoi.Width, pcs_item.StripPieceRoi.Height);

            // Starts this thread's timer; each later TimerDump prints the lap since the previous
            // step.
            TimerStart();
            if (!m_is_ignore_insp)
            {
                for (int i = 0; i < pcs_item.AlignModels.Count; i++)
                {
                    aoiProcessMatchItem match = pcs_item.AlignModels[i];
                    // Each model is reset before its search, so a fiducial that is skipped or not
                    // found reports IsAlign false and a zero offset.
                    match.IsAlign = false;
                    match.MatchOffset = Point.Empty;

                    Rectangle fid = match.Roi;

                    //--- Search fiducial around
                    Rectangle fid_search = fid;
                    // The fiducial rectangle is piece-relative, so it is moved into strip
                    // coordinates and widened by SearchRange on every side. For a fiducial at
                    // (100,200) of 50 by 50, a piece at (1000,3000) and a range of 20, the search
                    // box is (1080,3180) of 90 by 90 before clipping to the piece search region.
                    fid_search.Offset(pcs_item.StripPieceRoi.Location);
                    fid_search.Inflate((int)p.SearchRange, (int)p.SearchRange);
                    fid_search = Rectangle.Intersect(fid_search, pcs_item.StripPieceSearchRoi);

                    // A search box that reaches outside the strip image is skipped entirely, and
                    // that fiducial adds no offset pair.
                    if (mil_frame_img_roi.Contains(fid_search))
                    {
                        MIL_ID mil_scan_result = MIL.M_NULL;
                        // Result buffer allocated per fiducial and freed after reading, whether or
                        // not a match was found.
                        MIL.MpatAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref mil_scan_result);

                        //--- Set match search position and size
                        MIL.MpatSetPosition(match.MILAlignModel, fid_search.X, fid_search.Y, fid_search.Width, fid_search.Height);
                        // The search runs on the whole strip image of this piece, limited by the
                        // position set on the model.
                        MIL.MpatFindModel(m_mil_image_buffer[pcs_item.FrameXID], match.MILAlignModel, mil_scan_result);

                        // Zero matches leave this fiducial unaligned; the piece can still be
                        // aligned by its other fiducials.
                        int n = (int)MIL.MpatGetNumber(mil_scan_result, MIL.M_NULL);
                        if (n > 0)
                        {
                            double[] ary_x = new double[n];
                            double[] ary_y = new double[n];
                            double[] ary_val = new double[n];
                            MIL.MpatGetResult(mil_scan_result, MIL.M_POSITION_X, ary_x);
                            MIL.MpatGetResult(mil_scan_result, MIL.M_POSITION_Y, ary_y);
                            MIL.MpatGetResult(mil_scan_result, MIL.M_SCORE, ary_val);

                            int index = -1;
                            double max_score = double.MinValue;
                            // The highest score wins; on equal scores the first result is kept.
                            for (int x = 0; x < n; x++)
                            {
                                if (ary_val[x] > max_score)
                                {
                                    max_score = ary_val[x];
                                    index = x;
                                }
                            }
                            if (index >= 0)
                            {
                                //--- Get match position
                                Point pcs_match_pos = new Point();
                                // pcs_match_pos is the top-left corner of the piece implied by the
                                // match: the found centre minus half the model size minus the
                                // fiducial's offset inside the piece. Only the first fiducial that
                                // is found in a piece sets StripPieceMatchRoi. Later fiducials are
                                // measured against that corner.
                                pcs_match_pos.X = (int)ary_x[index] - fid.Width / 2 - fid.X;
                                pcs_match_pos.Y = (int)ary_y[index] - fid.Height / 2 - fid.Y;
                                // An empty offset table means no earlier fiducial of this piece
                                // was found, so this match defines the piece's matched region.
                                if (pcs_item.PieceOffsetTable.TableLength == 0)
                                    pcs_item.StripPieceMatchRoi = new Rectangle(pcs_match_pos, pcs_item.StripPieceRoi.Size);

                                // Design centre of the fiducial in piece coordinates.
                                Point dst_ctr = new Point();
                                dst_ctr.X = fid.X + fid.Width / 2;
                                dst_ctr.Y = fid.Y + fid.Height / 2;
                                Point src_ctr = new Point();
                                // Found centre relative to the matched piece corner. Example: a
                                // fiducial at (100,200) of 50 by 50 found at (1130,3228) as first
                                // match gives the corner (1005,3003), a source centre (125,225)
                                // equal to the design centre, and offset (0,0).
                                src_ctr.X = (int)ary_x[index] - pcs_item.StripPieceMatchRoi.X;
                                src_ctr.Y = (int)ary_y[index] - pcs_item.StripPieceMatchRoi.Y;

                                match.IsAlign = true;
                                match.MatchOffset = new Point(src_ctr.X - dst_ctr.X, src_ctr.Y - dst_ctr.Y);
                                // Each found fiducial adds one design-to-found pair; the fit below
                                // maps all later design points through these pairs.
                                pcs_item.PieceOffsetTable.AddOffset(dst_ctr, src_ctr);
                            }
                        }
                        // Freed here so a skipped match does not leak the result buffer.
                        MIL.MpatFree(mil_scan_result);
                    }
                }

                // The fit runs once after all fiducials are tried; LegalFunc decides whether the
                // piece counts as aligned, and unaligned pieces skip every inspection below.
                pcs_item.PieceOffsetTable.UpdateCoefficientLR_XY();
                pcs_item.IsAlign = pcs_item.PieceOffsetTable.LegalFunc;
            }
            else
            {
                // Without inspection the piece is treated as aligned and its regions come from
                // whatever matched region it already holds.
                pcs_item.IsAlign = true;
            }
            
            //--- Find the object and set the searching area
            pcs_item.StripPieceMatchInspectRoi = pcs_item.CamStripPieceItem.PieceRegionRoi;
            // The piece's inspect region is piece-relative and is moved by the matched corner into
            // strip coordinates.
            pcs_item.StripPieceMatchInspectRoi.Offset(pcs_item.StripPieceMatchRoi.Location);
            // The matched piece rectangle clipped to the strip image; this is the piece image that
            // every inspection below works on.
            pcs_item.StripPieceMatchImageRoi = Rectangle.Intersect(pcs_item.StripPieceMatchRoi, mil_frame_img_roi);
            // How far the matched corner lies from the clipped image's corner. A corner at X = -30
            // clipped to 0 gives -30, so design points shift 30 pixels left inside the clipped
            // image.
            pcs_item.StripPieceOffset.X = pcs_item.StripPieceMatchRoi.X - pcs_item.StripPieceMatchImageRoi.X;
            pcs_item.StripPieceOffset.Y = pcs_item.StripPieceMatchRoi.Y - pcs_item.StripPieceMatchImageRoi.Y;
            // Clipping both regions to the same image keeps the inspect region inside the piece
            // image.
            pcs_item.StripPieceMatchInspectRoi = Rectangle.Intersect(pcs_item.StripPieceMatchInspectRoi, pcs_item.StripPieceMatchImageRoi);

            TimerDump(string.Format("PCS{0} Align", pcs_item.StripPieceID));

            double circle_erode = Math.Sqrt(Math.PI * p.FilterSmallObjectThd);
            if (!m_is_ignore_insp)
            {
                // Get the insp image according to matched ROI
                Rectangle match_insp_roi = pcs_item.StripPieceMatchInspectRoi;
                // Converts the inspect region from strip coordinates to piece-image coordinates,
                // the frame the masks use.
                match_insp_roi.Offset(-pcs_item.StripPieceMatchImageRoi.X, - pcs_item.StripPieceMatchImageRoi.Y);

                // A child of the strip image, not a copy; defect images are copied out of it
                // before it is freed at the end.
                MIL_ID mil_pcs_img8 = MilBuffer.AttachROI(m_mil_image_buffer[pcs_item.FrameXID], pcs_item.StripPieceMatchImageRoi);
                // Wrapper used by the edge and line checks, which read pixels along normals rather
                // than through MIL operations.
                MilImageData mil_pcs_img8_data = new MilImageData(mil_pcs_img8);

                // All masks are 1-bit and the size of the piece image: lay merges every circuit
                // type, stp, cir, thi, lar and pad hold single circuit types, frm is the ignore
                // region, rgn the base region and sht the short-check region.
                MIL_ID mil_lay_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_stp_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_cir_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_thi_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_lar_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_pad_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_frm_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_rgn_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_sht_mask_img1 = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                // 16-bit label image: each circuit item is filled with its Index plus one, so
                // short detection can tell whether one blob touches more than one circuit.
                MIL_ID mil_test_img = MilBuffer.AllocImage16(pcs_item.StripPieceMatchImageRoi.Size);
                MIL_ID mil_test_gra = MIL.M_NULL;
                // One graphics context serves all polygon drawing below; only its colour changes
                // between calls.
                MIL.MgraAlloc(MIL.M_DEFAULT_HOST, ref mil_test_gra); ;

                // Draw graphic
                foreach (aoiCircuitItem cit in m_recipe.PieceCircuitItems)
                {
                    // Circle, Ring, Thin and Pad each get their own mask; every other circuit type
                    // falls through to the stp mask.
                    MIL_ID mil_dest_img = MIL.M_NULL;
                    if (cit.CircuitType == aoiCircuitType.Circle)
                        mil_dest_img = mil_cir_mask_img1;
                    else if (cit.CircuitType == aoiCircuitType.Ring)
                        mil_dest_img = mil_lar_mask_img1;
                    else if (cit.CircuitType == aoiCircuitType.Thin)
                        mil_dest_img = mil_thi_mask_img1;
                    else if (cit.CircuitType == aoiCircuitType.Pad)
                        mil_dest_img = mil_pad_mask_img1;
                    else
                        mil_dest_img = mil_stp_mask_img1;

                    // Contour 0 is the outline and is filled white; later contours are holes and
                    // are filled black over it, which is why the outline must be drawn first.
                    for (int x = 0; x < cit.Contours.Length; x++)
                    {
                        int count = cit.Contours[x].Length;
                        double[] xx = new double[count];
                        double[] yy = new double[count];
                        for (int y = 0; y < count; y++)
                        {
                            // Design points pass through the alignment fit and then the clip
                            // offset, giving piece-image coordinates.
                            PointF pt = pcs_item.PieceOffsetTable.CalFunctionValue_XY(cit.Contours[x][y]);
                            xx[y] = pt.X + pcs_item.StripPieceOffset.X;
                            yy[y] = pt.Y + pcs_item.StripPieceOffset.Y;
                        }

                        if (x == 0) // Fill
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_WHITE);
                        }
                        else // Exclude
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_BLACK);
                        }
                        MIL.MgraLines(mil_test_gra, mil_dest_img, count, xx, yy, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);

                        if (x == 0)
                        {
                            // Labels start at 1 so 0 means no circuit; holes are cleared to 0 in
                            // the label image as well.
                            MIL.MgraColor(mil_test_gra, cit.Index + 1);
                        }
                        else
                        {
                            MIL.MgraColor(mil_test_gra, 0);
                        }

                        MIL.MgraLines(mil_test_gra, mil_test_img, count, xx, yy, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
                    }
                }

                // Draw graphic gray level second
                foreach (aoiCircuitItem bit in m_recipe.PieceBaseItems)
                {
                    // Base contours go only into the rgn mask and are not labelled, because shorts
                    // are judged on circuit labels alone.
                    for (int x = 0; x < bit.Contours.Length; x++)
                    {
                        int count = bit.Contours[x].Length;
                        double[] xx = new double[count];
                        double[] yy = new double[count];
                        for (int y = 0; y < count; y++)
                        {
                            PointF pt = pcs_item.PieceOffsetTable.CalFunctionValue_XY(bit.Contours[x][y]);
                            xx[y] = pt.X + pcs_item.StripPieceOffset.X;
                            yy[y] = pt.Y + pcs_item.StripPieceOffset.Y;
                        }

                        if (x == 0) // Fill
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_WHITE);
                        }
                        else // Exclude
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_BLACK);
                        }
                        MIL.MgraLines(mil_test_gra, mil_rgn_mask_img1, count, xx, yy, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
                    }
                }

                // Ignore contours build the frm mask, which is later subtracted from every other
                // mask and checked by the edge and line routines.
                foreach (aoiCircuitItem fit in m_recipe.PieceIgnoreItems)
                {
                    for (int x = 0; x < fit.Contours.Length; x++)
                    {
                        int count = fit.Contours[x].Length;
                        double[] xx = new double[count];
                        double[] yy = new double[count];
                        for (int y = 0; y < count; y++)
                        {
                            PointF pt = pcs_item.PieceOffsetTable.CalFunctionValue_XY(fit.Contours[x][y]);
                            xx[y] = pt.X + pcs_item.StripPieceOffset.X;
                            yy[y] = pt.Y + pcs_item.StripPieceOffset.Y;
                        }

                        if (x == 0) // Fill
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_WHITE);
                        }
                        else // Exclude
                        {
                            MIL.MgraColor(mil_test_gra, MIL.M_COLOR_BLACK);
                        }
                        MIL.MgraLines(mil_test_gra, mil_frm_mask_img1, count, xx, yy, MIL.M_NULL, MIL.M_NULL, MIL.M_POLYGON + MIL.M_FILLED);
                    }
                }

                // When the inspect region is not empty, everything outside it is added to the
                // ignore mask: a temporary mask is set to 1, the region is cleared to 0, and the
                // result is ORed in.
                if (match_insp_roi.Width > 0 && match_insp_roi.Height > 0)
                {
                    MIL_ID temp = MilBuffer.AllocImage1(pcs_item.StripPieceMatchImageRoi.Size);
                    MIL.MbufClear(temp, 1);
                    MIL_ID clear_roi = MilBuffer.AttachROI(temp, match_insp_roi);
                    MIL.MbufClear(clear_roi, 0);
                    MIL.MbufFree(clear_roi);
                    MIL.MimArith(mil_frm_mask_img1, temp, mil_frm_mask_img1, MIL.M_OR);
                    MIL.MbufFree(temp);
                }
                // Each circuit type has its own erosion count, and 0 leaves that mask unchanged;
                // eroding keeps edge pixels out of the layer inspection.
                if (p.CircuitGroundErode > 0)
                {
                    MIL.MimErode(mil_stp_mask_img1, mil_stp_mask_img1, p.CircuitGroundErode, MIL.M_BINARY);
                }
                if (p.CircuitThinErode > 0)
                {
                    MIL.MimErode(mil_thi_mask_img1, mil_thi_mask_img1, p.CircuitThinErode, MIL.M_BINARY);
                }
                if (p.CircuitCircleErode > 0)
                {
                    MIL.MimErode(mil_cir_mask_img1, mil_cir_mask_img1, p.CircuitCircleErode, MIL.M_BINARY);
                }
                if (p.CircuitRingErode > 0)
                {
                    MIL.MimErode(mil_lar_mask_img1, mil_lar_mask_img1, p.CircuitRingErode, MIL.M_BINARY);
                }
                if (p.CircuitPadErode > 0)
                {
                    MIL.MimErode(mil_pad_mask_img1, mil_pad_mask_img1, p.CircuitPadErode, MIL.M_BINARY);
                }
                // Merge all circuit layers into one mask
                MIL.MimArith(mil_stp_mask_img1, mil_lay_mask_img1, mil_lay_mask_img1, MIL.M_OR);
                MIL.MimArith(mil_thi_mask_img1, mil_lay_mask_img1, mil_lay_mask_img1, MIL.M_OR);
                MIL.MimArith(mil_cir_mask_img1, mil_lay_mask_img1, mil_lay_mask_img1, MIL.M_OR);
                MIL.MimArith(mil_lar_mask_img1, mil_lay_mask_img1, mil_lay_mask_img1, MIL.M_OR);
                MIL.MimArith(mil_pad_mask_img1, mil_lay_mask_img1, mil_lay_mask_img1, MIL.M_OR);

                // Border ignore
                MIL.MbufCopy(mil_rgn_mask_img1, mil_sht_mask_img1);
                // The short mask is copied from the base mask before border erosion, so it keeps
                // the full base area while the base layer loses its border.
                if (p.CircuitBorderIgnore > 0)
                {
                    MIL.MimErode(mil_rgn_mask_img1, mil_rgn_mask_img1, p.CircuitBorderIgnore, MIL.M_BINARY);
                }

                // Dilation grows the short-check region by ShortLinkInfalte iterations so bridges
                // starting at circuit edges fall inside it.
                if (m_proc_param.ShortLinkInfalte > 0)
                {
                    // Dilate the short inspection region
                    MIL.MimDilate(mil_sht_mask_img1, mil_sht_mask_img1, m_proc_param.ShortLinkInfalte, MIL.M_BINARY);
                }
                // Remove the ignore region from the masks
                MIL.MimArith(mil_lay_mask_img1, mil_frm_mask_img1, mil_lay_mask_img1, MIL.M_SUB + MIL.M_SATURATION);
                // Saturated subtraction keeps 1-bit values from wrapping, so ignored pixels simply
                // become 0 in each mask.
                MIL.MimArith(mil_rgn_mask_img1, mil_frm_mask_img1, mil_rgn_mask_img1, MIL.M_SUB + MIL.M_SATURATION);
                MIL.MimArith(mil_sht_mask_img1, mil_frm_mask_img1, mil_sht_mask_img1, MIL.M_SUB + MIL.M_SATURATION);
                TimerDump(string.Format("PCS{0} Prepare Layer", pcs_item.StripPieceID));

                //--- Merge list defect
                float up_mean = 0, down_mean = 0;
                List<aoiDefectItem> def_list = new List<aoiDefectItem>();
                // An unaligned piece produces no defects, but still goes through the merge, the
                // panel append and the buffer frees below.
                if (pcs_item.IsAlign)
                {
                    // The circuit pass returns the mean grey level of circuit pixels in up_mean;
                    // the base pass below returns that of base pixels in down_mean.
                    List<aoiDefectItemDC> cir_def_list = InspectLayer(aoiDefectType.Circuit, mil_pcs_img8, mil_lay_mask_img1, pcs_item, m_proc_param.LayerRelativeSize, 
                        p.LayerCircuitDown, p.LayerCircuitUp, p.LayerCircuitRelDown, p.LayerCircuitRelUp,
                        p.LayerCircuitAreaThd, p.LayerCircuitDownAreaThd, p.LayerCircuitUpAreaThd,
                        out up_mean);
                    def_list.AddRange(cir_def_list);
                    TimerDump(string.Format("PCS{0} InspectLayer Circuit", pcs_item.StripPieceID));

                    List<aoiDefectItemDC> base_def_list = InspectLayer(aoiDefectType.Base, mil_pcs_img8, mil_rgn_mask_img1, pcs_item, m_proc_param.LayerRelativeSize,
                         p.LayerBaseDown, p.LayerBaseUp, p.LayerBaseRelDown, p.LayerBaseRelUp,
                         p.LayerBaseAreaThd, p.LayerBaseDownAreaThd, p.LayerBaseUpAreaThd,
                         out down_mean);
                    def_list.AddRange(base_def_list);
                    TimerDump(string.Format("PCS{0} InspectLayer Base", pcs_item.StripPieceID));


                    // Shorts are judged with base-region thresholds inside the dilated short mask
                    // and the label image drawn above.
                    if (p.ShortIsEnabled)
                    {
                        List<aoiDefectItemShort> sh_def_list = InspectShort(mil_pcs_img8, mil_rgn_mask_img1, mil_sht_mask_img1, mil_test_img, pcs_item, m_proc_param.LayerRelativeSize, m_proc_param.ShortFilterSize,
                            p.ShortBaseDown, p.ShortBaseUp, p.ShortBaseRelDown, p.ShortBaseRelUp);
                        def_list.AddRange(sh_def_list);
                    }
                    TimerDump(string.Format("PCS{0} InspectShort", pcs_item.StripPieceID));

                    //--- Edge
                    float test_intensity = (up_mean + down_mean) / 2;
                    // The auto threshold is the midpoint of the two layer means, for example
                    // circuit 180 and base 60 give 120; each check may replace it with its fixed
                    // threshold.
                    List<aoiDefectItemEdge> edge_def_list = InspectEdge(mil_pcs_img8_data, mil_frm_mask_img1, pcs_item, p, m_proc_param, FrameSize, test_intensity);
                    def_list.AddRange(edge_def_list);
                    // The edge lap is summed across threads; lock(this) guards the shared total.
                    double edge_cost_sec = TimerDump(string.Format("PCS{0} InspectEdge", pcs_item.StripPieceID));
                    // Any other code that locks this kernel instance also contends with this
                    // accumulation.
                    lock (this)
                    {
                        m_edge_time_sec += edge_cost_sec;
                    }

                    //--- Line Width
                    List<aoiDefectItemLine> lw_def_list = InspectLineWidth(mil_pcs_img8_data, mil_frm_mask_img1, pcs_item, p, m_proc_param, FrameSize, test_intensity);
                    def_list.AddRange(lw_def_list);
                    TimerDump(string.Format("PCS{0} InspectLineWidth", pcs_item.StripPieceID));

                    //--- Line Dist
                    List<aoiDefectItemLine> ld_def_list = InspectLineDist(mil_pcs_img8_data, mil_frm_mask_img1, pcs_item, p, m_proc_param, FrameSize, test_intensity);
                    def_list.AddRange(ld_def_list);
                    TimerDump(string.Format("PCS{0} InspectLineDist", pcs_item.StripPieceID));
                }

                //--- Merge close defects
                if (m_proc_param.IsMergeDefect)
                {
                    // Merging is limited to this piece's defects; defects from other pieces are
                    // never combined.
                    MergeDefect(def_list, pcs_item, p, m_proc_param, FrameSize);
                }
                TimerDump(string.Format("PCS{0} MergeDefect", pcs_item.StripPieceID));

                //--- Sum to panel 
                lock (m_proc_panel.DefectList)
                {
                    // Several inspect threads append to one panel list, so the list itself is the
                    // lock.
                    m_proc_panel.DefectList.AddRange(def_list);
                }

                // Defects already hold their own copies of image and mask, so the child buffer and
                // masks can be freed here.
                MIL.MbufFree(mil_pcs_img8);
                MIL.MbufFree(mil_lay_mask_img1);
                MIL.MbufFree(mil_stp_mask_img1);
                MIL.MbufFree(mil_cir_mask_img1);
                MIL.MbufFree(mil_thi_mask_img1);
                MIL.MbufFree(mil_lar_mask_img1);
                MIL.MbufFree(mil_pad_mask_img1);
                MIL.MbufFree(mil_frm_mask_img1);
                MIL.MbufFree(mil_rgn_mask_img1);
                MIL.MbufFree(mil_sht_mask_img1);
                MIL.MbufFree(mil_test_img);
                MIL.MgraFree(mil_test_gra);
            }
        }

        /// <summary>
        /// Thread-static fields, so each inspect thread times its own piece without disturbing the
        /// others.
        /// </summary>
        private void TimerStart()
        {
            m_timer_start = DateTime.Now;
            m_timer_temp = DateTime.Now;
        }

        /// <summary>
        /// Prints the lap since the previous checkpoint and the time since TimerStart, then returns
        /// the lap; stamps at 1.0 s, 1.3 s and 1.8 s give laps of 0.3 and 0.5 with totals 0.3 and
        /// 0.8.
        /// </summary>
        private double TimerDump(string msg)
        {
            DateTime t2 = DateTime.Now;
            double total_time = (t2 - m_timer_start).TotalSeconds;
            double cost_time = (t2 - m_timer_temp).TotalSeconds;

            Console.WriteLine("{0}, {1}sec, {2}sec", msg, cost_time, total_time);

            m_timer_temp = t2;
            return cost_time;
        }

        /// <summary>
        /// Finds dark and light blobs inside the mask. Each tile's masked mean sets relative
        /// thresholds, absolute thresholds apply to the whole image, and a pixel counts when either
        /// test fires and the mask is set. Blobs above the area limits become defects; reg_mean
        /// returns the area-weighted mean of the tiles.
        /// </summary>
        private List<aoiDefectItemDC> InspectLayer(aoiDefectType def_type, MIL_ID mil_pcs_img8, MIL_ID mil_pcs_mask_img1, aoiProcessStripPieceItem pcs_item, int rel_split_size,
            int abs_down, int abs_up, int rel_down, int rel_up,
            double area_all, double area_down, double area_up, out float reg_mean)
        {
            // Stays 0 when no tile has mask pixels.
            reg_mean = 0;
            Size img_size = MilBuffer.GetImageSize(mil_pcs_img8);

            // Clip temp
            Rectangle clip_img_roi = new Rectangle(0, 0, img_size.Width, img_size.Height);

            // Create work image
            MIL_ID mil_work_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_darker_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_lighter_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_darker_region_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_lighter_region_img = MilBuffer.AllocImage1(img_size);

            // Split inspection region
            int split_num_x = img_size.Width / rel_split_size;
            // Tile counts are floored and the last tile in each direction is double size to take
            // the remainder: width 1050 with size 200 gives five tiles and the last spans 800 to
            // 1199, clipped to 1049. A dimension smaller than one tile gives no tiles, and a size
            // of 0 throws DivideByZeroException.
            int split_num_y = img_size.Height / rel_split_size;

            int count_mask_sum = 0;
            List<int> mask_sum = new List<int>();
            List<double> mask_mean = new List<double>();

            for (int x = 0; x < split_num_x; x++)
            {
                int roi_w = x == split_num_x - 1 ? rel_split_size * 2 : rel_split_size;

                for (int y = 0; y < split_num_y; y++)
                {
                    int roi_h = y == split_num_y - 1 ? rel_split_size * 2 : rel_split_size;

                    Rectangle clip_reg = new Rectangle(x * rel_split_size, y * rel_split_size, roi_w, roi_h);
                    clip_reg = Rectangle.Intersect(clip_reg, clip_img_roi);

                    // Clipping can only empty a tile at the image edge; empty tiles would make
                    // zero-size child buffers.
                    if (clip_reg.Width == 0 || clip_reg.Height == 0) continue;

                    MIL_ID clip_pcs_img8 = MilBuffer.AttachROI(mil_pcs_img8, clip_reg);
                    MIL_ID clip_pcs_mask_img1 = MilBuffer.AttachROI(mil_pcs_mask_img1, clip_reg);
                    MIL_ID clip_darker_img = MilBuffer.AttachROI(mil_darker_img, clip_reg);
                    MIL_ID clip_lighter_img = MilBuffer.AttachROI(mil_lighter_img, clip_reg);

                    int sum_pxl = 0;
                    aoiProcess.GetImageSum(clip_pcs_mask_img1, out sum_pxl);
                    // Tiles without mask pixels get no mean and no relative thresholds and do not
                    // count toward reg_mean.
                    if (sum_pxl > 0)
                    {
                        double mean = 0;
                        aoiProcess.GetImageMaskMean(clip_pcs_img8, clip_pcs_mask_img1, out mean);

                        count_mask_sum += sum_pxl;
                        mask_sum.Add(sum_pxl);
                        mask_mean.Add(mean);


                        // Thresholds are clamped to 0 to 255: mean 130 with rel_down 40 and rel_up
                        // 150 gives 90 and 280, clamped to 255.
                        int value1 = (int)(mean - rel_down);
                        int value2 = (int)(mean + rel_up);
                        value1 = Math.Max(0, value1);
                        value1 = Math.Min(255, value1);
                        value2 = Math.Max(0, value2);
                        value2 = Math.Min(255, value2);

                        // Results go into this tile's band of the full-size dark and light maps
                        // through the child buffers.
                        MIL.MimBinarize(clip_pcs_img8, clip_darker_img, MIL.M_LESS, value1, MIL.M_NULL);
                        MIL.MimBinarize(clip_pcs_img8, clip_lighter_img, MIL.M_GREATER, value2, MIL.M_NULL);
                    }

                    MIL.MbufFree(clip_pcs_img8);
                    MIL.MbufFree(clip_pcs_mask_img1);
                    MIL.MbufFree(clip_darker_img);
                    MIL.MbufFree(clip_lighter_img);
                }
            }
            // Weights are mask pixel counts: tiles with mean 100 over 300 pixels and mean 200 over
            // 100 pixels give 100*300/400 + 200*100/400 = 125.
            for (int i = 0; i < mask_sum.Count; i++)
            {
                reg_mean += (float)mask_mean[i] * mask_sum[i] / count_mask_sum;
            }


            // Absolute limits are applied over the whole piece image, not per tile.
            MIL.MimBinarize(mil_pcs_img8, mil_darker_region_img, MIL.M_LESS, abs_down, MIL.M_NULL);
            MIL.MimBinarize(mil_pcs_img8, mil_lighter_region_img, MIL.M_GREATER, abs_up, MIL.M_NULL);
            // A pixel is a candidate when either the absolute or the local relative test marks it.
            MIL.MimArith(mil_darker_region_img, mil_darker_img, mil_darker_region_img, MIL.M_OR);
            MIL.MimArith(mil_lighter_region_img, mil_lighter_img, mil_lighter_region_img, MIL.M_OR);
            // Masking last removes candidates outside the layer, including ignored pixels already
            // subtracted from the mask.
            MIL.MimArith(mil_darker_region_img, mil_pcs_mask_img1, mil_darker_region_img, MIL.M_AND);
            MIL.MimArith(mil_lighter_region_img, mil_pcs_mask_img1, mil_lighter_region_img, MIL.M_AND);
            MIL.MimArith(mil_darker_region_img, mil_lighter_region_img, mil_work_img, MIL.M_OR);

            // Dark and light maps are analysed separately so each blob carries one direction.
            List<aoiBlobItem> darker_list = aoiProcess.DoBlob(mil_darker_region_img, true);
            List<aoiBlobItem> lighter_list = aoiProcess.DoBlob(mil_lighter_region_img, true);

            List<aoiDefectItemDC> ans_list = new List<aoiDefectItemDC>();
            for (int i = 0; i < darker_list.Count; i++)
            {
                aoiBlobItem blob = darker_list[i];
                // Dark blobs use area_down and light blobs below use area_up.
                if (blob.Area < area_down) continue;
                // Zero-size boxes are skipped because child buffers and copies of that size cannot
                // be made.
                if (blob.BoundingBox.Width == 0 || blob.BoundingBox.Height == 0) continue;

                aoiDefectItemDC def = new aoiDefectItemDC();
                def.StripID = pcs_item.FrameXID;
                def.PieceID = pcs_item.PieceID;
                def.StripPieceID = pcs_item.StripPieceID;
                // Piece-image box moved into strip coordinates by the image region origin.
                def.StripDefectRoi = blob.BoundingBox;
                def.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                def.PanelDefectRoi = def.StripDefectRoi;
                // Panel X adds one frame width per strip: strip 2 with width 16384 shifts by
                // 32768.
                def.PanelDefectRoi.Offset(m_recipe.FrameSize.Width * def.StripID, 0);
                // The piece box stays in piece-image coordinates.
                def.PieceDefectRoi = blob.BoundingBox;
                def.StripPolygon = Geometric.OffsetPointArrayWithClone(blob.Contours[0], pcs_item.StripPieceMatchImageRoi.Location);
                def.DefectArea = blob.Area;

                //--- Copy defect image
                MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8, blob.BoundingBox);
                // An owned copy, so the defect keeps its pixels after the piece buffers are freed.
                def.MILDefectImage8 = MilBuffer.AllocImage8(blob.BoundingBox.Size);
                MIL.MbufCopy(mil_defect_img, def.MILDefectImage8);
                MIL.MbufFree(mil_defect_img);

                //--- Copy defect region
                MIL_ID mil_defect_region = MilBuffer.AttachROI(mil_darker_region_img, blob.BoundingBox);
                // The mask is the blob polygon ANDed with the dark map, so other blobs inside the
                // same box are excluded.
                MIL_ID mil_defect_mask = MilBuffer.AllocImage1(blob.BoundingBox.Size);
                aoiProcess.FillPolygon(mil_defect_mask, Geometric.OffsetPointArrayWithClone(blob.Contours[0],
                    new PointF(-blob.BoundingBox.X, -blob.BoundingBox.Y)), MIL.M_COLOR_WHITE);
                MIL.MimArith(mil_defect_region, mil_defect_mask, mil_defect_mask, MIL.M_AND);
                def.MILDefectImage1 = mil_defect_mask;

                def.DCDefectType = aoiDCDefectType.Dark;
                MIL.MbufFree(mil_defect_region);

                def.DefectType = def_type;

                def.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                ans_list.Add(def);
            }
            // Same construction for light blobs, filtered by area_up and taken from the light map.
            for (int i = 0; i < lighter_list.Count; i++)
            {
                aoiBlobItem blob = lighter_list[i];
                if (blob.Area < area_up) continue;
                if (blob.BoundingBox.Width == 0 || blob.BoundingBox.Height == 0) continue;

                aoiDefectItemDC def = new aoiDefectItemDC();
                def.StripID = pcs_item.FrameXID;
                def.PieceID = pcs_item.PieceID;
                def.StripPieceID = pcs_item.StripPieceID;
                def.StripDefectRoi = blob.BoundingBox;
                def.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                def.PanelDefectRoi = def.StripDefectRoi;
                def.PanelDefectRoi.Offset(m_recipe.FrameSize.Width * def.StripID, 0);
                def.PieceDefectRoi = blob.BoundingBox;
                def.StripPolygon = Geometric.OffsetPointArrayWithClone(blob.Contours[0], pcs_item.StripPieceMatchImageRoi.Location);
                def.DefectArea = blob.Area;

                //--- Copy defect image
                MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8, blob.BoundingBox);
                def.MILDefectImage8 = MilBuffer.AllocImage8(blob.BoundingBox.Size);
                MIL.MbufCopy(mil_defect_img, def.MILDefectImage8);
                MIL.MbufFree(mil_defect_img);

                //--- Copy defect region
                MIL_ID mil_defect_region = MilBuffer.AttachROI(mil_lighter_region_img, blob.BoundingBox);
                MIL_ID mil_defect_mask = MilBuffer.AllocImage1(blob.BoundingBox.Size);
                aoiProcess.FillPolygon(mil_defect_mask, Geometric.OffsetPointArrayWithClone(blob.Contours[0],
                    new PointF(-blob.BoundingBox.X, -blob.BoundingBox.Y)), MIL.M_COLOR_WHITE);
                MIL.MimArith(mil_defect_region, mil_defect_mask, mil_defect_mask, MIL.M_AND);
                def.MILDefectImage1 = mil_defect_mask;

                def.DCDefectType = aoiDCDefectType.Light;
                MIL.MbufFree(mil_defect_region);

                def.DefectType = def_type;

                def.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                ans_list.Add(def);
            }

            MIL.MbufFree(mil_work_img);
            MIL.MbufFree(mil_darker_img);
            MIL.MbufFree(mil_lighter_img);
            MIL.MbufFree(mil_darker_region_img);
            MIL.MbufFree(mil_lighter_region_img);

            return ans_list;
        }

        /// <summary>
        /// Same tiled thresholding as InspectLayer, with means from the base region mask but
        /// candidates limited to the short mask. After optional opening, blobs are read against the
        /// label image, and only blobs whose pixels carry more than one label value become short
        /// defects; there is no area limit.
        /// </summary>
        private List<aoiDefectItemShort> InspectShort(MIL_ID mil_pcs_img8, MIL_ID mil_pcs_reg_mask_img1, MIL_ID mil_pcs_insp_mask_img1, MIL_ID mil_pcs_test_img, aoiProcessStripPieceItem pcs_item, int rel_split_size, 
            int filter_size, int abs_down, int abs_up, int rel_down, int rel_up)
        {
            Size img_size = MilBuffer.GetImageSize(mil_pcs_img8);

            // Clip temp
            Rectangle clip_img_roi = new Rectangle(0, 0, img_size.Width, img_size.Height);

            // Create work image
            MIL_ID mil_work_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_darker_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_lighter_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_darker_region_img = MilBuffer.AllocImage1(img_size);
            MIL_ID mil_lighter_region_img = MilBuffer.AllocImage1(img_size);

            // Split inspection region
            int split_num_x = img_size.Width / rel_split_size;
            int split_num_y = img_size.Height / rel_split_size;

            int count_mask_sum = 0;
            List<int> mask_sum = new List<int>();
            List<double> mask_mean = new List<double>();

            for (int x = 0; x < split_num_x; x++)
            {
                int roi_w = x == split_num_x - 1 ? rel_split_size * 2 : rel_split_size;

                for (int y = 0; y < split_num_y; y++)
                {
                    int roi_h = y == split_num_y - 1 ? rel_split_size * 2 : rel_split_size;

                    Rectangle clip_reg = new Rectangle(x * rel_split_size, y * rel_split_size, roi_w, roi_h);
                    clip_reg = Rectangle.Intersect(clip_reg, clip_img_roi);

                    if (clip_reg.Width == 0 || clip_reg.Height == 0) continue;

                    MIL_ID clip_pcs_img8 = MilBuffer.AttachROI(mil_pcs_img8, clip_reg);
                    // Local means come from the base region, not from the dilated short mask, so
                    // thresholds follow the base material.
                    MIL_ID clip_pcs_mask_img1 = MilBuffer.AttachROI(mil_pcs_reg_mask_img1, clip_reg);
                    MIL_ID clip_darker_img = MilBuffer.AttachROI(mil_darker_img, clip_reg);
                    MIL_ID clip_lighter_img = MilBuffer.AttachROI(mil_lighter_img, clip_reg);

                    int sum_pxl = 0;
                    aoiProcess.GetImageSum(clip_pcs_mask_img1, out sum_pxl);
                    if (sum_pxl > 0)
                    {
                        double mean = 0;
                        aoiProcess.GetImageMaskMean(clip_pcs_img8, clip_pcs_mask_img1, out mean);

                        count_mask_sum += sum_pxl;
                        mask_sum.Add(sum_pxl);
                        mask_mean.Add(mean);

                        int value1 = (int)(mean - rel_down);
                        int value2 = (int)(mean + rel_up);
                        value1 = Math.Max(0, value1);
                        value1 = Math.Min(255, value1);
                        value2 = Math.Max(0, value2);
                        value2 = Math.Min(255, value2);

                        MIL.MimBinarize(clip_pcs_img8, clip_darker_img, MIL.M_LESS, value1, MIL.M_NULL);
                        MIL.MimBinarize(clip_pcs_img8, clip_lighter_img, MIL.M_GREATER, value2, MIL.M_NULL);
                    }

                    MIL.MbufFree(clip_pcs_img8);
                    MIL.MbufFree(clip_pcs_mask_img1);
                    MIL.MbufFree(clip_darker_img);
                    MIL.MbufFree(clip_lighter_img);
                }
            }

            MIL.MimBinarize(mil_pcs_img8, mil_darker_region_img, MIL.M_LESS, abs_down, MIL.M_NULL);
            MIL.MimBinarize(mil_pcs_img8, mil_lighter_region_img, MIL.M_GREATER, abs_up, MIL.M_NULL);
            MIL.MimArith(mil_darker_region_img, mil_darker_img, mil_darker_region_img, MIL.M_OR);
            MIL.MimArith(mil_lighter_region_img, mil_lighter_img, mil_lighter_region_img, MIL.M_OR);
            // Candidates are kept only inside the short-check mask built in ProcessPiece.
            MIL.MimArith(mil_darker_region_img, mil_pcs_insp_mask_img1, mil_darker_region_img, MIL.M_AND);
            MIL.MimArith(mil_lighter_region_img, mil_pcs_insp_mask_img1, mil_lighter_region_img, MIL.M_AND);
            // Opening with filter_size iterations removes specks and thin protrusions before
            // labelling; 0 skips it.
            if (filter_size > 0)
            {
                MIL.MimOpen(mil_darker_region_img, mil_darker_region_img, filter_size, MIL.M_BINARY);
                MIL.MimOpen(mil_lighter_region_img, mil_lighter_region_img, filter_size, MIL.M_BINARY);
            }
            MIL.MimArith(mil_darker_region_img, mil_lighter_region_img, mil_work_img, MIL.M_OR);


            // Passing the label image lets the blob analysis report the circuit labels each blob
            // covers.
            List<aoiBlobItem> darker_list = aoiProcess.DoBlob(mil_darker_region_img, true, mil_pcs_test_img);
            List<aoiBlobItem> lighter_list = aoiProcess.DoBlob(mil_lighter_region_img, true, mil_pcs_test_img);

            List<aoiDefectItemShort> ans_list = new List<aoiDefectItemShort>();
            for (int i = 0; i < darker_list.Count; i++)
            {
                aoiBlobItem blob = darker_list[i];

                //--- Has over one different mask id
                if (!blob.IsMultiValue) continue;
                // Zero-size boxes are skipped, for the same reason as in InspectLayer.
                if (blob.BoundingBox.Width == 0 || blob.BoundingBox.Height == 0) continue;

                aoiDefectItemShort def = new aoiDefectItemShort();
                def.StripID = pcs_item.FrameXID;
                def.PieceID = pcs_item.PieceID;
                def.StripPieceID = pcs_item.StripPieceID;
                def.StripDefectRoi = blob.BoundingBox;
                def.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                def.PanelDefectRoi = def.StripDefectRoi;
                def.PanelDefectRoi.Offset(m_recipe.FrameSize.Width * def.StripID, 0);
                def.PieceDefectRoi = blob.BoundingBox;
                def.StripPolygon = Geometric.OffsetPointArrayWithClone(blob.Contours[0], pcs_item.StripPieceMatchImageRoi.Location);
                def.DefectArea = blob.Area;

                //--- Copy defect image
                MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8, blob.BoundingBox);
                def.MILDefectImage8 = MilBuffer.AllocImage8(blob.BoundingBox.Size);
                MIL.MbufCopy(mil_defect_img, def.MILDefectImage8);
                MIL.MbufFree(mil_defect_img);

                //--- Copy defect region
                MIL_ID mil_defect_region = MilBuffer.AttachROI(mil_darker_region_img, blob.BoundingBox);
                MIL_ID mil_defect_mask = MilBuffer.AllocImage1(blob.BoundingBox.Size);
                aoiProcess.FillPolygon(mil_defect_mask, Geometric.OffsetPointArrayWithClone(blob.Contours[0],
                    new PointF(-blob.BoundingBox.X, -blob.BoundingBox.Y)), MIL.M_COLOR_WHITE);
                MIL.MimArith(mil_defect_region, mil_defect_mask, mil_defect_mask, MIL.M_AND);
                def.MILDefectImage1 = mil_defect_mask;

                def.DCDefectType = aoiDCDefectType.Dark;
                MIL.MbufFree(mil_defect_region);

                // Both dark and light bridges are reported as Short, with DCDefectType keeping the
                // direction.
                def.DefectType = aoiDefectType.Short;

                def.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                ans_list.Add(def);
            }
            for (int i = 0; i < lighter_list.Count; i++)
            {
                aoiBlobItem blob = lighter_list[i];

                //--- Has over one different mask id
                if (!blob.IsMultiValue) continue;
                if (blob.BoundingBox.Width == 0 || blob.BoundingBox.Height == 0) continue;

                aoiDefectItemShort def = new aoiDefectItemShort();
                def.StripID = pcs_item.FrameXID;
                def.PieceID = pcs_item.PieceID;
                def.StripPieceID = pcs_item.StripPieceID;
                def.StripDefectRoi = blob.BoundingBox;
                def.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                def.PanelDefectRoi = def.StripDefectRoi;
                def.PanelDefectRoi.Offset(m_recipe.FrameSize.Width * def.StripID, 0);
                def.PieceDefectRoi = blob.BoundingBox;
                def.StripPolygon = Geometric.OffsetPointArrayWithClone(blob.Contours[0], pcs_item.StripPieceMatchImageRoi.Location);
                def.DefectArea = blob.Area;

                //--- Copy defect image
                MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8, blob.BoundingBox);
                def.MILDefectImage8 = MilBuffer.AllocImage8(blob.BoundingBox.Size);
                MIL.MbufCopy(mil_defect_img, def.MILDefectImage8);
                MIL.MbufFree(mil_defect_img);

                //--- Copy defect region
                MIL_ID mil_defect_region = MilBuffer.AttachROI(mil_lighter_region_img, blob.BoundingBox);
                MIL_ID mil_defect_mask = MilBuffer.AllocImage1(blob.BoundingBox.Size);
                aoiProcess.FillPolygon(mil_defect_mask, Geometric.OffsetPointArrayWithClone(blob.Contours[0],
                    new PointF(-blob.BoundingBox.X, -blob.BoundingBox.Y)), MIL.M_COLOR_WHITE);
                MIL.MimArith(mil_defect_region, mil_defect_mask, mil_defect_mask, MIL.M_AND);
                def.MILDefectImage1 = mil_defect_mask;

                def.DCDefectType = aoiDCDefectType.Light;
                MIL.MbufFree(mil_defect_region);

                def.DefectType = aoiDefectType.Short;

                def.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                ans_list.Add(def);
            }

            MIL.MbufFree(mil_work_img);
            MIL.MbufFree(mil_darker_img);
            MIL.MbufFree(mil_lighter_img);
            MIL.MbufFree(mil_darker_region_img);
            MIL.MbufFree(mil_lighter_region_img);

            return ans_list;
        }

        /// <summary>
        /// Samples each recipe edge along its normals. Distances to the found edge are compared
        /// with absolute limits and with limits relative to the edge's median, neighbours of bad
        /// samples are measured, and runs of bad points become edge defects. Pad edges can first be
        /// shifted by a per-pad offset.
        /// </summary>
        private List<aoiDefectItemEdge> InspectEdge(MilImageData mil_pcs_img8_data, MIL_ID mil_ignore_img1, aoiProcessStripPieceItem pcs_item, aoiInspectParam insp_param, aoiProcessParam proc_param, Size frame_size, float gray_thd)
        {
            //--- If auto threshold is false, use the inspect threshold
            if (!insp_param.EdgeIsAutoIntensityThd)
                gray_thd = insp_param.EdgeIntensityThd;

            // Defects whose box leaves the piece image are dropped, because their pixels could not
            // be copied.
            Rectangle clip_img_roi = new Rectangle(0, 0, mil_pcs_img8_data.Width, mil_pcs_img8_data.Height);

            List<aoiDefectItemEdge> ans_list = new List<aoiDefectItemEdge>();
            Dictionary<int, PointF> align_off_table = new Dictionary<int, PointF>();

            // Samples are EdgeTestGap points apart; with a gap of 4, points 0, 4 and 8 are sampled
            // and up to 3 neighbours each side are measured around a bad sample.
            int pixel_gap = proc_param.EdgeTestGap - 1;

            //--- Do auto offset for pad brunch first
            if (insp_param.EdgePadIsPadAutoOffset)
            {
                //--- Scan each pad
                foreach (aoiProcessPadItem pad_item in pcs_item.PadItems)
                {
                    // Pad offset: for each axis-aligned pad edge, the median distance along its
                    // normal, averaged separately over vertical and horizontal normals.
                    float x_offset = 0, y_offset = 0;
                    float x_count = 0, y_count = 0;
                    foreach (aoiProcessEdgeItem edge_item in pad_item.EdgeItems)
                    {
                        PointF pt_start, pt_end;
                        // Edges trimmed away to nothing add nothing to the pad offset.
                        if (!FilterEdgeEndPoint(edge_item, insp_param,out pt_start, out pt_end))
                            continue;
                        pt_start = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_start);
                        pt_end = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_end);

                        //--- Ajust drawing for align bias
                        pt_start = Geometric.OffsetPoint(pt_start, pcs_item.StripPieceOffset);
                        pt_end = Geometric.OffsetPoint(pt_end, pcs_item.StripPieceOffset);

                        // Test points here use the offset step size, which may differ from the
                        // main pass.
                        edge_item.Update(pt_start, pt_end, proc_param.EdgeAdjustOffsetTestGap);
                        
                        List<int> val_ary = new List<int>();
                        for (int i = 0; i < edge_item.TestPointCount; i++)
                        {
                            aoiProcessPointItem point_item = edge_item[i];

                            //--- Tools behind test frame, ignore it
                            if (aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.PiecePoint)) != 0)
                            {
                                // Points under the ignore mask are stored as 0 but are left out of
                                // the median.
                                point_item.SetTestValue(0);
                                continue;
                            }

                            int dist = 0;
                            // The returned distance is measured along the point's normal,
                            // searching black to white up to EdgeSearchDist.
                            aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,                           
                                point_item.PiecePoint, point_item.NormalVector, out dist,
                                aoiProcess.FindEdgeType.Black_to_White, (int)insp_param.EdgeSearchDist, proc_param.EdgeContinueThd, gray_thd);

                            point_item.SetTestValue(dist);
                            val_ary.Add(dist);
                        }
                        val_ary.Sort();
                        // Upper median for an even count: [-2, 0, 1, 3] gives index 2, value 1; an
                        // empty list gives 0.
                        int val_median = val_ary.Count > 0 ? val_ary[val_ary.Count / 2] : 0;
                        // Normals within 0.01 of an axis count; diagonal edges add nothing to
                        // either offset.
                        if (Math.Abs(edge_item.NormalVector.X) <= 0.01)
                        {
                            y_offset += edge_item.NormalVector.Y * val_median;
                            y_count++;
                        }
                        else if (Math.Abs(edge_item.NormalVector.Y) <= 0.01)
                        {
                            x_offset += edge_item.NormalVector.X * val_median;
                            x_count++;
                        }
                    }
                    // Example: normals (0,1) with median 2 and (0,-1) with median -2 give y_offset
                    // (2 + 2) / 2 = 2.
                    if (x_count > 0) x_offset /= x_count;
                    if (y_count > 0) y_offset /= y_count;
                    // Dictionary.Add throws ArgumentException if two pads share a PadID.
                    align_off_table.Add(pad_item.PadID, new PointF(x_offset, y_offset));
                }
            }

            // Main pass over every edge of the piece, pad edges included.
            foreach (aoiProcessEdgeItem edge_item in pcs_item.EdgeItems)
            {
                PointF pt_start, pt_end;
                if (!FilterEdgeEndPoint(edge_item, insp_param, out pt_start, out pt_end))
                    continue;

                // Every limit is chosen per edge type, so different edge kinds can use different
                // tolerances.
                double convex_dist_abs = insp_param.GetEdgeConvexDiffDistAbsThd(edge_item.EdgeItem.EdgeType);
                double convex_dist_rel = insp_param.GetEdgeConvexDiffDistRelThd(edge_item.EdgeItem.EdgeType);
                double concave_dist_abs = insp_param.GetEdgeConcaveDiffDistAbsThd(edge_item.EdgeItem.EdgeType);
                double concave_dist_rel = insp_param.GetEdgeConcaveDiffDistRelThd(edge_item.EdgeItem.EdgeType);
                double area_thd = insp_param.GetEdgeDiffAreaThd(edge_item.EdgeItem.EdgeType);
                double width_thd = insp_param.GetEdgeDiffWidthThd(edge_item.EdgeItem.EdgeType);

                pt_start = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_start);
                pt_end = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_end);

                //--- Ajust drawing for align bias
                pt_start = Geometric.OffsetPoint(pt_start, pcs_item.StripPieceOffset);
                pt_end = Geometric.OffsetPoint(pt_end, pcs_item.StripPieceOffset);

                // The pad offset applies only to edges tied to a pad that has an entry, which
                // requires auto offset to be on.
                if (edge_item.EdgeItem.PadID >= 0)
                {
                    PointF align_offset = PointF.Empty;
                    if (align_off_table.TryGetValue(edge_item.EdgeItem.PadID, out align_offset))
                    {
                        pt_start = new PointF(pt_start.X + align_offset.X, pt_start.Y + align_offset.Y);
                        pt_end = new PointF(pt_end.X + align_offset.X, pt_end.Y + align_offset.Y);

                    }
                }

                // Step 1 makes every pixel along the edge a test point; the gap only decides which
                // are sampled first.
                edge_item.Update(pt_start, pt_end, 1);

                List<int> val_ary = new List<int>();
                // First pass measures only every EdgeTestGap-th point to build the median cheaply.
                for (int i = 0; i < edge_item.TestPointCount; i += proc_param.EdgeTestGap)
                {
                    aoiProcessPointItem point_item = edge_item[i];

                    //--- Tools behind test frame, ignore it
                    if (aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.PiecePoint)) != 0)
                    {
                        point_item.SetTestValue(0);
                        continue;
                    }

                    int dist = 0;
                    aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                        point_item.PiecePoint, point_item.NormalVector, out dist,
                        aoiProcess.FindEdgeType.Black_to_White, (int)insp_param.EdgeSearchDist, proc_param.EdgeContinueThd, gray_thd);

                    point_item.SetTestValue(dist);
                    val_ary.Add(dist);
                }
                val_ary.Sort();
                // Median of sampled distances, with ignored points left out; it is the reference
                // for the relative tests.
                int val_median = val_ary.Count > 0 ? val_ary[val_ary.Count / 2] : 0;

                //--- Part2, check defected point again!?
                for (int i = 0; i < edge_item.TestPointCount; i += proc_param.EdgeTestGap)
                {
                    aoiProcessPointItem point_item = edge_item[i];

                    // Example: median 1, value 5, convex absolute 6 and relative 3 gives diff 4,
                    // so only the relative convex flag is set. Ignored points (value 0) are
                    // classified too.
                    double diff = point_item.TestValue - val_median;

                    bool is_convex_dist_abs = point_item.TestValue > convex_dist_abs;
                    bool is_convex_dist_rel = diff > convex_dist_rel;
                    bool is_concave_dist_abs = point_item.TestValue < -concave_dist_abs;
                    bool is_concave_dist_rel = diff < -concave_dist_rel;
                    point_item.SetTestDefectResult(
                        is_convex_dist_abs, is_convex_dist_rel,
                        is_concave_dist_abs, is_concave_dist_rel);

                    //--- if defect, check next more
                    if (point_item.TestDefectType > aoiEdgeDefectType.None)
                    {
                        // Walks left, then right, up to pixel_gap neighbours, so a bad sample's
                        // gap is filled in with measured points.
                        for (int dir = -1; dir <= 1; dir += 2)
                        {
                            for (int gap = 1; gap <= pixel_gap; gap++)
                            {
                                // The walk in a direction stops at either end of the edge, or at a
                                // neighbour whose result is not Unknown.
                                int next_i = i + dir * gap;
                                if (next_i < 0 || next_i >= edge_item.TestPointCount) break;
                                aoiProcessPointItem next_point_item = edge_item[next_i];
                                
                                //--- Already tested, break it!
                                if (next_point_item.TestDefectType != aoiEdgeDefectType.Unknown) break;

                                //--- Tools behind test frame, ignore it
                                if (aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(next_point_item.PiecePoint)) != 0)
                                {
                                    // An ignored neighbour gets value 0 and no result, and the
                                    // walk carries on past it.
                                    next_point_item.SetTestValue(0);
                                    continue;
                                }

                                int next_dist = 0;
                                aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                                    next_point_item.PiecePoint, next_point_item.NormalVector, out next_dist,
                                    aoiProcess.FindEdgeType.Black_to_White, (int)insp_param.EdgeSearchDist, proc_param.EdgeContinueThd, gray_thd);

                                next_point_item.SetTestValue(next_dist);
                                diff = next_point_item.TestValue - val_median;

                                is_convex_dist_abs = next_point_item.TestValue > convex_dist_abs;
                                is_convex_dist_rel = diff > convex_dist_rel;
                                is_concave_dist_abs = next_point_item.TestValue < -concave_dist_abs;
                                is_concave_dist_rel = diff < -concave_dist_rel;
                                next_point_item.SetTestDefectResult(
                                    is_convex_dist_abs, is_convex_dist_rel,
                                    is_concave_dist_abs, is_concave_dist_rel);
                            }
                        }
                    }
                }

                // Groups bad points into runs. A run closes after more than EdgeMergeDist good
                // points or at the edge's end; with EdgeMergeDist 2, bad points at 10, 11 and 14
                // form one run.
                List<aoiProcessPointItem> defect_list = new List<aoiProcessPointItem>();
                int last_point_index = edge_item.TestPointCount - 1;
                int not_defect_loop = 0;
                for (int i = 0; i < edge_item.TestPointCount; i++)
                {
                    aoiProcessPointItem point_item = edge_item[i];

                    bool is_finish = false;

                    if (point_item.TestDefectType > aoiEdgeDefectType.None)
                    {
                        not_defect_loop = 0;
                        defect_list.Add(point_item);
                    }
                    else
                    {
                        not_defect_loop++;

                        if (defect_list.Count > 0 && not_defect_loop > proc_param.EdgeMergeDist)
                            is_finish = true;
                    }
                    if (i >= last_point_index && defect_list.Count > 0 )
                        is_finish = true;

                    if (is_finish)
                    {
                        //--- Calculate total bias dist and dist as area and width
                        double dist_sum = 0;
                        // Run width is its point count, not its pixel length.
                        int dist_num = defect_list.Count;
                        List<PointF> roi_list = new List<PointF>();
                        aoiEdgeDefectType def_type = aoiEdgeDefectType.None;

                        //--- Count dist summary
                        roi_list.Add(defect_list[0].PiecePoint);
                        for (int x = 0; x < defect_list.Count; x++)
                        {
                            // Each point contributes the larger of its absolute distance and its
                            // distance from the median; values 4 and -3 with median 1 add 4 + 4 =
                            // 8.
                            double curr_val = Math.Max(Math.Abs(defect_list[x].TestValue), Math.Abs(defect_list[x].TestValue - val_median));
                            roi_list.Add(defect_list[x].GetTestPoint());
                            dist_sum += curr_val;
                            def_type |= defect_list[x].TestDefectType;
                        }

                        if (defect_list.Count > 1)
                            roi_list.Add(defect_list[defect_list.Count - 1].PiecePoint);

                        roi_list.Add(defect_list[0].PiecePoint);
                        // The box covers the run's first and last edge points plus every measured
                        // edge point between them.
                        Rectangle roi = Geometric.BoundingBox(roi_list.ToArray());
                        // Either enough summed deviation or enough bad points makes a defect.
                        if (dist_sum > area_thd || dist_num > width_thd)
                        {
                            // A box reaching outside the piece image is dropped with its run.
                            if (clip_img_roi.Contains(roi))
                            {
                                aoiDefectItemEdge def_item = new aoiDefectItemEdge();
                                def_item.StripID = pcs_item.FrameXID;
                                def_item.PieceID = pcs_item.PieceID;
                                def_item.StripPieceID = pcs_item.StripPieceID;
                                def_item.StripDefectRoi = roi;
                                def_item.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                                def_item.PanelDefectRoi = def_item.StripDefectRoi;
                                def_item.PanelDefectRoi.Offset(frame_size.Width * def_item.StripID, 0);
                                def_item.PieceDefectRoi = roi;
                                def_item.StripPolygon = Geometric.OffsetPointArrayWithClone(roi_list.ToArray(), pcs_item.StripPieceMatchImageRoi.Location);
                                def_item.EdgeDefectType = def_type;
                                def_item.EdgeType = edge_item.EdgeItem.EdgeType;
                                def_item.DefectArea = dist_sum;
                                def_item.DefectWidth = dist_num;

                                MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8_data.MILImage, roi);
                                def_item.MILDefectImage8 = MilBuffer.AllocImage8(roi.Size);
                                MIL.MbufCopy(mil_defect_img, def_item.MILDefectImage8);
                                MIL.MbufFree(mil_defect_img);

                                def_item.DefectType = aoiDefectType.Edge;
                                def_item.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                                ans_list.Add(def_item);
                            }
                        }

                        // The run is cleared but the good-point counter is not, so the next run
                        // starts counting afresh only at its first bad point.
                        defect_list.Clear();
                    }
                }
            }

            return ans_list;
        }

        /// <summary>
        /// Measures conductor width along recipe check lines: at each test point it searches both
        /// outer edges from the two end points and counts dark pixels across the line, then flags
        /// points whose width ratio or fill ratio is outside limits and groups them into runs as
        /// InspectEdge does.
        /// </summary>
        private List<aoiDefectItemLine> InspectLineWidth(MilImageData mil_pcs_img8_data, MIL_ID mil_ignore_img1, aoiProcessStripPieceItem pcs_item, aoiInspectParam insp_param, aoiProcessParam proc_param, Size frame_size, float gray_thd)
        {
            //--- If auto threshold is false, use the inspect threshold
            if (!insp_param.LineWidthIsAutoIntensityThd)
                gray_thd = insp_param.LineWidthIntensityThd;

            // As in InspectEdge, defects whose box leaves the piece image are dropped.
            Rectangle clip_img_roi = new Rectangle(0, 0, mil_pcs_img8_data.Width, mil_pcs_img8_data.Height);

            List<aoiDefectItemLine> ans_list = new List<aoiDefectItemLine>();
            foreach (aoiProcessLineCheckItem lc_item in pcs_item.LineWidthItems)
            {
                PointF pt_start, pt_end;
                double w_start, w_end;
                // The overload with widths also interpolates the nominal width at the trimmed
                // ends.
                if (!FilterLineCheckEndPoint(lc_item, (int)insp_param.LineWidthFilterNormalDist, (int)insp_param.LineWidthFilterAlarmDist,
                    out pt_start, out pt_end, out w_start, out w_end))
                    continue;

                pt_start = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_start);
                pt_end = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_end);

                //--- Ajust drawing for align bias
                pt_start = Geometric.OffsetPoint(pt_start, pcs_item.StripPieceOffset);
                pt_end = Geometric.OffsetPoint(pt_end, pcs_item.StripPieceOffset);

                // Test points are laid every LineWidthTestGap pixels, with nominal width
                // interpolated from w_start to w_end.
                lc_item.Update(pt_start, pt_end, w_start, w_end, proc_param.LineWidthTestGap);
                
                // The edge search is capped below the check width: a search of 8 on a 6-pixel line
                // uses 5.
                int use_edge_search_dist = Math.Min((int)insp_param.LineWidthEdgeSearchDist, (int)lc_item.LineCheckItem.CheckWidth - 1);

                for (int i = 0; i < lc_item.TestPointCount; i++)
                {
                    aoiProcessPointDistItem point_item = lc_item[i];

                    //--- Tools behind test frame, ignore it
                    if (aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.PiecePoint)) != 0 ||
                        aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.EndPoint1)) != 0 ||
                        aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.EndPoint2)) != 0)
                    {
                        // A point touching ignored pixels is treated as nominal: no edge shift and
                        // a full-width fill, so it never flags.
                        point_item.SetTestEdgeValue(0, 0);
                        point_item.SetTestWidth((int)lc_item.LineCheckItem.CheckWidth);
                        continue;
                    }

                    // Each side is searched from its own end point along its own normal, black to
                    // white.
                    int t_dist1 = 0;
                    aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                        point_item.EndPoint1, point_item.NormalVector1, out t_dist1,
                        aoiProcess.FindEdgeType.Black_to_White, use_edge_search_dist, proc_param.EdgeContinueThd, gray_thd);

                    int t_dist2 = 0;
                    aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                        point_item.EndPoint2, point_item.NormalVector2, out t_dist2,
                        aoiProcess.FindEdgeType.Black_to_White, use_edge_search_dist, proc_param.EdgeContinueThd, gray_thd);

                    // Dark pixels are counted along the normal over half the check width plus
                    // LineWidthTestInflate.
                    int black_count = 0;
                    aoiProcess.FindContentCount(mil_pcs_img8_data, point_item.PiecePoint, point_item.NormalVector,
                         out black_count, aoiProcess.FindContentType.Black, (int)(lc_item.LineCheckItem.CheckWidth / 2.0 + proc_param.LineWidthTestInflate), gray_thd);

                    point_item.SetTestEdgeValue(t_dist1, t_dist2);
                    point_item.SetTestWidth(black_count);
                }

                //--- Auto judge defect
                List<aoiProcessPointDistItem> defect_list = new List<aoiProcessPointDistItem>();
                double min_ratio = double.MaxValue, max_ratio = double.MinValue, min_wd_ratio = double.MaxValue;
                int not_defect_loop = 0;
                for (int i = 0; i < lc_item.TestPointCount; i++)
                {
                    aoiProcessPointDistItem point_item = lc_item[i];
                    // Width ratio: CheckWidth plus TestEdgeValueCount, floored at 0, over
                    // PieceWidth. Width 20, value -4 and PieceWidth 20 give 0.8, which is flagged
                    // under a lower limit of 0.85.
                    double curr_ratio = Math.Max(lc_item.LineCheckItem.CheckWidth + point_item.TestEdgeValueCount, 0) / point_item.PieceWidth;
                    // Fill ratio is the counted dark pixels over PieceWidth.
                    double curr_wd_ratio = (point_item.TestWidth) / point_item.PieceWidth;
                    if (curr_ratio > max_ratio) max_ratio = curr_ratio;
                    if (curr_ratio < min_ratio) min_ratio = curr_ratio;
                    if (curr_wd_ratio < min_wd_ratio) min_wd_ratio = curr_wd_ratio;

                    bool is_merge_brk = false;
                    bool is_diff_ratio_down = curr_ratio < insp_param.LineWidthDiffRatioDown;
                    bool is_diff_ratio_up = curr_ratio > insp_param.LineWidthDiffRatioUp;
                    bool is_wd_ratio_down = curr_wd_ratio < insp_param.LineWidthFillWidthDiffRatioDown;
                    // The fourth slot, used by InspectLineDist, stays false here.
                    point_item.SetTestDefectResult(is_diff_ratio_down, is_diff_ratio_up, is_wd_ratio_down, false);
                    if (is_diff_ratio_down || is_diff_ratio_up || is_wd_ratio_down)
                    {
                        not_defect_loop = 0;
                        defect_list.Add(point_item);
                    }
                    else
                    {
                        not_defect_loop++;

                        if (defect_list.Count > 0 && not_defect_loop > proc_param.EdgeMergeDist)
                            is_merge_brk = true;
                    }
                    // The last test point closes any open run.
                    if (i == lc_item.TestPointCount - 1 && defect_list.Count > 0)
                        is_merge_brk = true;

                    if (is_merge_brk)
                    {
                        List<PointF> roi_list = new List<PointF>();
                        aoiLineDefectType def_type = 0;

                        // Point 1s are prepended in reverse and point 2s appended, so the list
                        // walks round the run as one outline before closing on its first point.
                        for (int x = 0; x < defect_list.Count; x++)
                        {
                            roi_list.Insert(0, defect_list[x].GetTestEdgePoint1);
                            roi_list.Add(defect_list[x].GetTestEdgePoint2);
                            def_type |= defect_list[x].TestDefectType;
                        }
                        roi_list.Add(roi_list[0]);
                        Rectangle roi = Geometric.BoundingBox(roi_list.ToArray());
                        // Runs whose box leaves the piece image are dropped.
                        if (clip_img_roi.Contains(roi))
                        {
                            aoiDefectItemLine def_item = new aoiDefectItemLine();
                            def_item.StripID = pcs_item.FrameXID;
                            def_item.PieceID = pcs_item.PieceID;
                            def_item.StripPieceID = pcs_item.StripPieceID;
                            def_item.StripDefectRoi = roi;
                            def_item.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                            def_item.PanelDefectRoi = def_item.StripDefectRoi;
                            def_item.PanelDefectRoi.Offset(frame_size.Width * def_item.StripID, 0);
                            def_item.PieceDefectRoi = roi;
                            def_item.StripPolygon = Geometric.OffsetPointArrayWithClone(roi_list.ToArray(), pcs_item.StripPieceMatchImageRoi.Location);
                            def_item.LineDefectType = def_type;
                            // DefectWidth is estimated from the outline point count times
                            // LineWidthTestGap. For example, 3 defect points give 7 outline
                            // points, and with a gap of 2 this yields 13.
                            def_item.DefectWidth = (roi_list.Count - 1) * m_proc_param.LineWidthTestGap + 1 ;
                            def_item.MaxDiffRatio = max_ratio;
                            def_item.MinDiffRatio = min_ratio;
                            def_item.MinFillRatio = min_wd_ratio;

                            MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8_data.MILImage, roi);
                            def_item.MILDefectImage8 = MilBuffer.AllocImage8(roi.Size);
                            MIL.MbufCopy(mil_defect_img, def_item.MILDefectImage8);
                            MIL.MbufFree(mil_defect_img);

                            def_item.DefectType = aoiDefectType.LineWidth;
                            def_item.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                            ans_list.Add(def_item);
                        }
                        defect_list.Clear();
                        // Ratios are reset only when a run is emitted, so they span every point
                        // since the last run, good points included.
                        min_ratio = double.MaxValue; max_ratio = double.MinValue; min_wd_ratio = double.MaxValue;
                    }
                }
            }

            return ans_list;
        }

        /// <summary>
        /// Same scheme as InspectLineWidth for the gaps between conductors: edges are searched
        /// white to black and bright pixels counted. A point also flags when its counted gap is
        /// under LineDistFillWidthMinValue, and fill failures go in the fourth result slot.
        /// </summary>
        private List<aoiDefectItemLine> InspectLineDist(MilImageData mil_pcs_img8_data, MIL_ID mil_ignore_img1, aoiProcessStripPieceItem pcs_item, aoiInspectParam insp_param, aoiProcessParam proc_param, Size frame_size, float gray_thd)
        {
            //--- If auto threshold is false, use the inspect threshold
            if (!insp_param.LineDistIsAutoIntensityThd)
                gray_thd = insp_param.LineDistIntensityThd;

            Rectangle clip_img_roi = new Rectangle(0, 0, mil_pcs_img8_data.Width, mil_pcs_img8_data.Height);

            List<aoiDefectItemLine> ans_list = new List<aoiDefectItemLine>();
            foreach (aoiProcessLineCheckItem lc_item in pcs_item.LineDistItems)
            {
                PointF pt_start, pt_end;
                double w_start, w_end;
                if (!FilterLineCheckEndPoint(lc_item, (int)insp_param.LineDistFilterNormalDist, (int)insp_param.LineDistFilterAlarmDist,
                    out pt_start, out pt_end, out w_start, out w_end))
                    continue;

                pt_start = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_start);
                pt_end = pcs_item.PieceOffsetTable.CalFunctionValue_XY(pt_end);

                //--- Ajust drawing for align bias
                pt_start = Geometric.OffsetPoint(pt_start, pcs_item.StripPieceOffset);
                pt_end = Geometric.OffsetPoint(pt_end, pcs_item.StripPieceOffset);

                lc_item.Update(pt_start, pt_end, w_start, w_end, proc_param.LineDistTestGap);

                int use_edge_search_dist = Math.Min((int)insp_param.LineDistEdgeSearchDist, (int)lc_item.LineCheckItem.CheckWidth - 1);

                for (int i = 0; i < lc_item.TestPointCount; i++)
                {
                    aoiProcessPointDistItem point_item = lc_item[i];

                    //--- Tools behind test frame, ignore it
                    if (aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.PiecePoint)) != 0 ||
                        aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.EndPoint1)) != 0 ||
                        aoiProcess.GetImage1Value(mil_ignore_img1, Point.Round(point_item.EndPoint2)) != 0)
                    {
                        point_item.SetTestEdgeValue(0, 0);
                        point_item.SetTestWidth((int)lc_item.LineCheckItem.CheckWidth);
                        continue;
                    }

                    int t_dist1 = 0;
                    // White to black is the reverse of the width check, because here the line runs
                    // through bright base material.
                    aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                        point_item.EndPoint1, point_item.NormalVector1, out t_dist1,
                        aoiProcess.FindEdgeType.White_to_Black, use_edge_search_dist, proc_param.EdgeContinueThd, gray_thd);

                    int t_dist2 = 0;
                    aoiProcess.FindEdgeByIntensity(mil_pcs_img8_data,
                        point_item.EndPoint2, point_item.NormalVector2, out t_dist2,
                        aoiProcess.FindEdgeType.White_to_Black, use_edge_search_dist, proc_param.EdgeContinueThd, gray_thd);

                    int white_count = 0;
                    // The bright pixel count over the widened span is the measured gap width.
                    aoiProcess.FindContentCount(mil_pcs_img8_data, point_item.PiecePoint, point_item.NormalVector,
                         out white_count, aoiProcess.FindContentType.White, (int)(lc_item.LineCheckItem.CheckWidth / 2.0 + proc_param.LineDistTestInflate), gray_thd);

                    point_item.SetTestEdgeValue(t_dist1, t_dist2);
                    point_item.SetTestWidth(white_count);
                }

                //--- Auto judge defect
                List<aoiProcessPointDistItem> defect_list = new List<aoiProcessPointDistItem>();

                double min_ratio = double.MaxValue, max_ratio = double.MinValue, min_wd_ratio = double.MaxValue;
                int not_defect_loop = 0;
                for (int i = 0; i < lc_item.TestPointCount; i++)
                {
                    aoiProcessPointDistItem point_item = lc_item[i];
                    double curr_ratio = Math.Max(lc_item.LineCheckItem.CheckWidth + point_item.TestEdgeValueCount, 0) / point_item.PieceWidth;
                    double curr_wd_ratio = (point_item.TestWidth) / point_item.PieceWidth;
                    if (curr_ratio > max_ratio) max_ratio = curr_ratio;
                    if (curr_ratio < min_ratio) min_ratio = curr_ratio;
                    if (curr_wd_ratio < min_wd_ratio) min_wd_ratio = curr_wd_ratio;
                    bool is_merge_brk = false;
                    bool is_diff_ratio_down = curr_ratio < insp_param.LineDistDiffRatioDown;
                    bool is_diff_ratio_up = curr_ratio > insp_param.LineDistDiffRatioUp;
                    // Example: a gap counted as 3 pixels fails when LineDistFillWidthMinValue is
                    // 4, even if its ratio is within limits.
                    bool is_wd_ratio_down = curr_wd_ratio < insp_param.LineDistFillWidthDiffRatioDown || point_item.TestWidth < insp_param.LineDistFillWidthMinValue;
                    point_item.SetTestDefectResult(is_diff_ratio_down, is_diff_ratio_up, false, is_wd_ratio_down);

                    if (is_diff_ratio_down || is_diff_ratio_up || is_wd_ratio_down)
                    {
                        not_defect_loop = 0;
                        defect_list.Add(point_item);
                    }
                    else
                    {
                        not_defect_loop++;

                        if (defect_list.Count > 0 && not_defect_loop > proc_param.EdgeMergeDist)
                            is_merge_brk = true;
                    }
                    if (i == lc_item.TestPointCount - 1 && defect_list.Count > 0)
                        is_merge_brk = true;

                    if (is_merge_brk)
                    {
                        List<PointF> roi_list = new List<PointF>();
                        aoiLineDefectType def_type = 0;

                        for (int x = 0; x < defect_list.Count; x++)
                        {
                            roi_list.Insert(0, defect_list[x].GetTestEdgePoint1);
                            roi_list.Add(defect_list[x].GetTestEdgePoint2);
                            def_type |= defect_list[x].TestDefectType;
                        }
                        roi_list.Add(roi_list[0]);
                        Rectangle roi = Geometric.BoundingBox(roi_list.ToArray());
                        // Zero-size boxes are also skipped here, since a defect image cannot be
                        // copied from them.
                        if (clip_img_roi.Contains(roi) && roi.Width > 0 && roi.Height > 0)
                        {
                            aoiDefectItemLine def_item = new aoiDefectItemLine();
                            def_item.StripID = pcs_item.FrameXID;
                            def_item.PieceID = pcs_item.PieceID;
                            def_item.StripPieceID = pcs_item.StripPieceID;
                            def_item.StripDefectRoi = roi;
                            def_item.StripDefectRoi.Offset(pcs_item.StripPieceMatchImageRoi.Location);
                            def_item.PanelDefectRoi = def_item.StripDefectRoi;
                            def_item.PanelDefectRoi.Offset(frame_size.Width * def_item.StripID, 0);
                            def_item.PieceDefectRoi = roi;
                            def_item.StripPolygon = Geometric.OffsetPointArrayWithClone(roi_list.ToArray(), pcs_item.StripPieceMatchImageRoi.Location);
                            def_item.LineDefectType = def_type;
                            def_item.DefectWidth = (roi_list.Count - 1) * m_proc_param.LineDistTestGap + 1 ;
                            def_item.MaxDiffRatio = max_ratio;
                            def_item.MinDiffRatio = min_ratio;
                            def_item.MinFillRatio = min_wd_ratio;

                            MIL_ID mil_defect_img = MilBuffer.AttachROI(mil_pcs_img8_data.MILImage, roi);
                            def_item.MILDefectImage8 = MilBuffer.AllocImage8(roi.Size);
                            MIL.MbufCopy(mil_defect_img, def_item.MILDefectImage8);
                            MIL.MbufFree(mil_defect_img);

                            def_item.DefectType = aoiDefectType.LineDist;
                            def_item.IsDebugInfo = m_proc_param.IsDebugDefectInfo;

                            ans_list.Add(def_item);
                        }
                        defect_list.Clear();
                        min_ratio = double.MaxValue; max_ratio = double.MinValue; min_wd_ratio = double.MaxValue;
                    }
                }
            }

            return ans_list;
        }

        /// <summary>
        /// Trims both ends of a recipe edge by distances chosen from each end's type and the edge
        /// type; other end types are not trimmed. Returns false when the trims overlap, for example
        /// 6 and 6 on a 10-pixel edge, because the new start-to-end direction then opposes the old
        /// one.
        /// </summary>
        private bool FilterEdgeEndPoint(aoiProcessEdgeItem edge_item, aoiInspectParam insp_param, out PointF pt_start, out PointF pt_end)
        {
            pt_start = edge_item.EdgeItem.PointStart;
            pt_end = edge_item.EdgeItem.PointEnd;
            PointF edge_v1 = Geometric.TangentVector(pt_start, pt_end);

            double inspdist_start = 0, inspdist_end = 0;
            // Start and end are chosen independently, so an edge can be trimmed at one end only.
            if (edge_item.EdgeItem.EndPointTypeStart == aoiEndPointType.Reflex)
                inspdist_start = insp_param.GetEdgeFilterEndPointReflexDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeStart == aoiEndPointType.InferiorLight)
                inspdist_start = insp_param.GetEdgeFilterEndPointInferiorLightDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeStart == aoiEndPointType.InferiorMidium)
                inspdist_start = insp_param.GetEdgeFilterEndPointInferiorMidiumDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeStart == aoiEndPointType.InferiorHeavy)
                inspdist_start = insp_param.GetEdgeFilterEndPointInferiorHeavyDist(edge_item.EdgeItem.EdgeType);
            
            if (edge_item.EdgeItem.EndPointTypeEnd == aoiEndPointType.Reflex)
                inspdist_end = insp_param.GetEdgeFilterEndPointReflexDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeEnd == aoiEndPointType.InferiorLight)
                inspdist_end = insp_param.GetEdgeFilterEndPointInferiorLightDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeEnd == aoiEndPointType.InferiorMidium)
                inspdist_end = insp_param.GetEdgeFilterEndPointInferiorMidiumDist(edge_item.EdgeItem.EdgeType);
            else if (edge_item.EdgeItem.EndPointTypeEnd == aoiEndPointType.InferiorHeavy)
                inspdist_end = insp_param.GetEdgeFilterEndPointInferiorHeavyDist(edge_item.EdgeItem.EdgeType);

            // The start moves forward along the edge direction and the end moves backward by its
            // own distance.
            if (inspdist_start > 0)
                pt_start = Geometric.ExtendVector(pt_start, edge_v1, (float)inspdist_start);
            if (inspdist_end > 0)
                pt_end = Geometric.ExtendVector(pt_end, edge_v1, -(float)inspdist_end);

            PointF edge_v2 = Geometric.TangentVector(pt_start, pt_end);
            // A positive dot product means the trimmed edge still points the same way, so some
            // length remains.
            return Geometric.VectorDot(edge_v1, edge_v2) > 0;
        }

        /// <summary>
        /// Trims a check line by the normal distance, or by the alarm distance at ends typed Alarm;
        /// unlike the width overload, trims are not capped at the line length.
        /// </summary>
        private bool FilterLineCheckEndPoint(aoiProcessLineCheckItem lc_item, int filter_normal_dist, int filter_alarm_dist, out PointF pt_start, out PointF pt_end)
        {
            pt_start = lc_item.LineCheckItem.PointStart;
            pt_end = lc_item.LineCheckItem.PointEnd;
            PointF line_v1 = Geometric.TangentVector(pt_start, pt_end);

            // Both ends start from the normal distance and are overridden only at Alarm ends.
            int inspdist_start = filter_normal_dist, inspdist_end = filter_normal_dist;
            if (lc_item.LineCheckItem.EndPointTypeStart == aoiEndPointType.Alarm)
                inspdist_start = filter_alarm_dist;
            
            if (lc_item.LineCheckItem.EndPointTypeEnd == aoiEndPointType.Alarm)
                inspdist_end = filter_alarm_dist;

            if (inspdist_start > 0)
                pt_start = Geometric.ExtendVector(pt_start, line_v1, inspdist_start);
            if (inspdist_end > 0)
                pt_end = Geometric.ExtendVector(pt_end, line_v1, -inspdist_end);

            PointF line_v2 = Geometric.TangentVector(pt_start, pt_end);
            return Geometric.VectorDot(line_v1, line_v2) > 0;
        }

        /// <summary>
        /// Same trimming as the two-output overload, with each trim capped at the line length and
        /// the nominal width at each new end interpolated along the line.
        /// </summary>
        private bool FilterLineCheckEndPoint(aoiProcessLineCheckItem lc_item, int filter_normal_dist, int filter_alarm_dist, out PointF pt_start, out PointF pt_end, out double w_start, out double w_end)
        {
            pt_start = lc_item.LineCheckItem.PointStart;
            pt_end = lc_item.LineCheckItem.PointEnd;
            w_start = lc_item.LineCheckItem.CheckWidthStart;
            w_end = lc_item.LineCheckItem.CheckWidthEnd;
            PointF line_v1 = Geometric.TangentVector(pt_start, pt_end);
            float line_dist = (float)Geometric.PointToPointDist(pt_start, pt_end);

            float inspdist_start = filter_normal_dist, inspdist_end = filter_normal_dist;
            if (lc_item.LineCheckItem.EndPointTypeStart == aoiEndPointType.Alarm)
                inspdist_start = filter_alarm_dist;
            
            if (lc_item.LineCheckItem.EndPointTypeEnd == aoiEndPointType.Alarm)
                inspdist_end = filter_alarm_dist;

            // A zero-length line caps both trims at 0, so the width interpolation below never
            // divides by zero.
            inspdist_start = Math.Min(inspdist_start, line_dist);
            inspdist_end = Math.Min(inspdist_end, line_dist);

            if (inspdist_start > 0)
            {
                pt_start = Geometric.ExtendVector(pt_start, line_v1, inspdist_start);
                // Linear interpolation from the start: length 100, widths 10 to 20 and a trim of
                // 10 give w_start 11.
                w_start = lc_item.LineCheckItem.CheckWidthStart + (lc_item.LineCheckItem.CheckWidthEnd - lc_item.LineCheckItem.CheckWidthStart) / line_dist * inspdist_start;
            }
            if (inspdist_end > 0)
            {
                pt_end = Geometric.ExtendVector(pt_end, line_v1, -inspdist_end);
                // Same from the end: trimming 10 from an end of width 20 toward a start of width
                // 10 gives w_end 19.
                w_end = lc_item.LineCheckItem.CheckWidthEnd + (lc_item.LineCheckItem.CheckWidthStart - lc_item.LineCheckItem.CheckWidthEnd) / line_dist * inspdist_end;
            }

            PointF line_v2 = Geometric.TangentVector(pt_start, pt_end);
            return Geometric.VectorDot(line_v1, line_v2) > 0;
        }

        /// <summary>
        /// Combines defects whose boxes, each grown by half the merge distance, overlap into
        /// aoiDefectItemMerge groups, replacing the first defect in place and removing the absorbed
        /// one from the list.
        /// </summary>
        private void MergeDefect(List<aoiDefectItem> src_defs, aoiProcessStripPieceItem pcs_item, aoiInspectParam insp_param, aoiProcessParam proc_param, Size frame_size)
        {
            // Growing both boxes by half the distance makes boxes less than MergeDefectDistance
            // apart touch: with 20, each grows by 10, so a 15-pixel gap closes.
            int min_dist = proc_param.MergeDefectDistance / 2;
            for (int i = 0; i < src_defs.Count; i++)
            {
                aoiDefectItem def = src_defs[i];
                Rectangle def_rect = def.PieceDefectRoi;
                def_rect.Inflate(min_dist, min_dist);
                for (int j = 0; j < src_defs.Count; j++)
                {
                    if (i != j)
                    {
                        aoiDefectItem tar_def = src_defs[j];
                        Rectangle tar_def_rect = tar_def.PieceDefectRoi;
                        tar_def_rect.Inflate(min_dist, min_dist);
                        if (def_rect.IntersectsWith(tar_def_rect))
                        {
                            bool is_merge = true;

                            // Large boxes, measured after growing, merge only when one contains
                            // the other.
                            if (def_rect.Width > proc_param.MergeMaxSize || def_rect.Height > proc_param.MergeMaxSize ||
                                tar_def_rect.Width > proc_param.MergeMaxSize || tar_def_rect.Height > proc_param.MergeMaxSize)
                            {
                                is_merge = false;
                                if (def_rect.Contains(tar_def_rect) || tar_def_rect.Contains(def_rect))
                                    is_merge = true;
                            }

                            if (is_merge)
                            {
                                aoiDefectItemMerge merge = def as aoiDefectItemMerge;
                                aoiDefectItemMerge tar_merge = tar_def as aoiDefectItemMerge;

                                // A plain defect is wrapped in a new merge item placed at its own
                                // index, so later passes see the group.
                                if (merge == null)
                                {
                                    merge = new aoiDefectItemMerge();
                                    merge.AddDefectItem(def);
                                    src_defs.RemoveAt(i);
                                    src_defs.Insert(i, merge);
                                    def = merge;
                                }

                                //--- Add rel
                                if (tar_merge == null)
                                {
                                    // A plain target is added as one item; a merged target has its
                                    // members added one by one so groups stay flat.
                                    merge.AddDefectItem(tar_def);
                                }
                                else
                                {
                                    foreach (aoiDefectItem sub_def in tar_merge.DefectItemList)
                                    {
                                        merge.AddDefectItem(sub_def);
                                    }
                                }

                                // Removing j before i shifts i down by one, which the next line
                                // corrects.
                                src_defs.RemoveAt(j);
                                if (j < i) i--;
                                // Restarting the inner scan at 0 rechecks the list after the
                                // removal, so nothing is skipped.
                                j = -1;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a model in a search window and returns the centre of the highest-scoring match, or
        /// the window's centre when nothing matches.
        /// </summary>
        private PointF PatternMatch(MIL_ID mil_align_md, MIL_ID mil_img8, Rectangle search_roi)
        {
            // Search the alignment point
            MIL_ID mil_find_result = MIL.M_NULL;
            MIL.MpatAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref mil_find_result);

            MIL.MpatSetPosition(mil_align_md, search_roi.X, search_roi.Y, search_roi.Width, search_roi.Height);
            MIL.MpatFindModel(mil_img8, mil_align_md, mil_find_result);

            // Default result when there is no match, so callers always get a point inside the
            // window.
            PointF ctr = new PointF(search_roi.X + search_roi.Width / 2f, search_roi.Y + search_roi.Height / 2f);
            int n = (int)MIL.MpatGetNumber(mil_find_result, MIL.M_NULL);
            if (n > 0)
            {
                double[] ary_x = new double[n];
                double[] ary_y = new double[n];
                double[] ary_val = new double[n];
                MIL.MpatGetResult(mil_find_result, MIL.M_POSITION_X, ary_x);
                MIL.MpatGetResult(mil_find_result, MIL.M_POSITION_Y, ary_y);
                MIL.MpatGetResult(mil_find_result, MIL.M_SCORE, ary_val);

                int index = -1;
                double max_score = double.MinValue;
                for (int x = 0; x < n; x++)
                {
                    if (ary_val[x] > max_score)
                    {
                        max_score = ary_val[x];
                        index = x;
                    }
                }
                if (index >= 0)
                {
                    ctr.X = (float)ary_x[index];
                    ctr.Y = (float)ary_y[index];
                }
            }
            else
            {
                // Only a console note is written; the window centre is returned as if it were the
                // match.
                Console.WriteLine("matched zero");
            }

            return ctr;
        }

        /// <summary>
        /// Same as PatternMatch but with the model finder on a child buffer of the window, so found
        /// positions are relative to the window and shifted back by its origin.
        /// </summary>
        private PointF PatternMatch2(MIL_ID mil_align_md, MIL_ID mil_img8, Rectangle search_roi)
        {
            MIL_ID roi_img = MilBuffer.AttachROI(mil_img8, search_roi);

            // Search the alignment point
            MIL_ID mil_find_result = MIL.M_NULL;
            MIL.MmodAllocResult(MIL.M_DEFAULT_HOST, MIL.M_DEFAULT, ref mil_find_result);

            // Searching the child buffer limits the search to the window without setting a
            // position on the model.
            MIL.MmodFind(mil_align_md, roi_img, mil_find_result);

            PointF ctr = new PointF(search_roi.X + search_roi.Width / 2f, search_roi.Y + search_roi.Height / 2f);
            MIL_INT n = 0;
            MIL.MmodGetResult(mil_find_result, MIL.M_DEFAULT, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref n);
            if ((int)n > 0)
            {
                double[] ary_x = new double[(int)n];
                double[] ary_y = new double[(int)n];
                double[] ary_val = new double[(int)n];
                MIL.MmodGetResult(mil_find_result, MIL.M_DEFAULT, MIL.M_POSITION_X, ary_x);
                MIL.MmodGetResult(mil_find_result, MIL.M_DEFAULT, MIL.M_POSITION_Y, ary_y);
                MIL.MmodGetResult(mil_find_result, MIL.M_DEFAULT, MIL.M_SCORE, ary_val);

                int index = -1;
                double max_score = double.MinValue;
                for (int x = 0; x < n; x++)
                {
                    if (ary_val[x] > max_score)
                    {
                        max_score = ary_val[x];
                        index = x;
                    }
                }
                if (index >= 0)
                {
                    // Window-relative result: a match at (30,40) in a window at (500,600) gives
                    // (530,640).
                    ctr.X = search_roi.X + (float)ary_x[index];
                    ctr.Y = search_roi.Y + (float)ary_y[index];
                }
            }
            else
            {
                Console.WriteLine("matched zero");
            }
            // Several matches are only reported on the console; the best score is still used.
            if ((int)n > 1)
            {
                Console.WriteLine("multi");
            }

            MIL.MbufFree(roi_img);

            return ctr;
        }

        /// <summary>
        /// Closed outline in clockwise screen order, with the first corner repeated as a fifth
        /// point.
        /// </summary>
        public PointF[] GetRectanglePolygon(Rectangle roi)
        {
            return new PointF[]
            {
                new PointF(roi.X, roi.Y), 
                new PointF(roi.Right, roi.Y),
                new PointF(roi.Right, roi.Bottom),
                new PointF(roi.X, roi.Bottom),
                new PointF(roi.X, roi.Y)
            };
        }

        /// <summary>
        /// Fills every allocated strip image with a light grey and draws every recipe piece's
        /// circuits into each, with outlines dark and holes back in the background grey, so all
        /// strips show the same test pattern.
        /// </summary>
        public void DrawTestBuffer()
        {
            for (int i = 0; i < m_mil_image_buffer.Length; i++ )
            {
                // The background value matches the hole colour, so holes read as background.
                MIL.MbufClear(m_mil_image_buffer[i], MIL.M_COLOR888(200, 200, 200));

                //--- Draw piece
                for (int s = 0; s < m_recipe.StripList.Count; s++)
                {
                    aoiStripData strip_data = m_recipe.StripList[s];
                    for (int p = 0; p < strip_data.StripPieceAry.Length; p++)
                    {
                        aoiStripPieceData piece_data = strip_data.StripPieceAry[p];

                        //--- Draw circuit
                        foreach (aoiCircuitItem cir in m_recipe.PieceCircuitItems)
                        {
                            for (int x = 0; x < cir.Contours.Length; x++)
                            {
                                // Contours are offset by the piece's strip position and rounded to
                                // integer points before filling.
                                Point[] pt_ary = Geometric.PointFArrayToPointArray(Geometric.OffsetPointArrayWithClone(cir.Contours[x], piece_data.StripPiecePosition));
                                if (x == 0)
                                    aoiProcess.FillPolygon(m_mil_image_buffer[i], pt_ary, MIL.M_COLOR888(50, 50, 50));
                                else
                                    aoiProcess.FillPolygon(m_mil_image_buffer[i], pt_ary, MIL.M_COLOR888(200, 200, 200));
                            }
                        }
                    }
                }
            }
        }
    }
}
