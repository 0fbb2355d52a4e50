/*
 * Drives an inspection machine that scans a panel with a line camera, stores the frames in an
 * inspection kernel, writes each panel's result, and can loop that cycle as mass production.
 * Initial reads a settings file and lets the base executor load the machine file, which supplies
 * park and reference positions and binds axes, camera, lights and virtual I/O pins by fixed index.
 * Frames reach OnCaptureDone from the camera, from the kernel's buffer or from files on disk. A
 * cursor laid out by SetScanTrip places each frame in an X-by-Y grid before it goes to the kernel.
 * When the kernel raises InspectDone, the result is dumped, the OK/NG pins are set and the produce
 * log is updated. The autorun thread steps through park, load, wait for inspection, scan and
 * unload. It polls the executor state and pause, alarm and stop flags, which button and door
 * handlers set through plain fields.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using Matrox.MatroxImagingLibrary;
using mjAutomationTools;
using mjMILUtility;
using mjUtility.IniF;
using mjUtility.FS;

namespace AOIKernel
{
    /// <summary>
    /// Adds this machine's settings, devices, scan-grid bookkeeping, result handling and the
    /// autorun state machine on top of mjMotionExecutor. It overrides Initial, InitialMachineInfo,
    /// InitialComponents, RefreshStatus, OnMotionStart, OnMotionDone and Cloae.
    /// </summary>
    public class aoiWorker : mjMotionExecutor
    {
        #region private variable

        /// <summary>
        /// Holds the folder paths for logs, info, recipes, CAM recipes, results, grabs and offline
        /// data. Initial fills it from the "FS" section of the settings file, and every file path
        /// built in this class starts from one of these values.
        /// </summary>
        private aoiSettingFS m_setting_fs = new aoiSettingFS();
        public aoiSettingFS SettingFS
        {
            get { return m_setting_fs; }
        }

        /// <summary>
        /// Loaded from aoiUsedInfo.ini under InfoPath during Initial and saved again in Cloae. Its
        /// ProduceMode seeds the produce mode at start-up.
        /// </summary>
        private aoiUsedInfo m_used_info = new aoiUsedInfo();
        public aoiUsedInfo UsedInfo
        {
            get { return m_used_info; }
        }

        /// <summary>
        /// Bound in InitialComponents to m_motion_axes[0]; Y and Z take elements 1 and 2.
        /// </summary>
        private mjMotionAxis m_axis_x = null;
        public mjMotionAxis AxisX
        {
            get { return m_axis_x; }
        }

        /// <summary>
        /// Cast with "as", so it stays null if element 1 of m_motion_axes is not an mjScanAxis.
        /// </summary>
        private mjScanAxis m_axis_y = null;
        public mjScanAxis AxisY
        {
            get { return m_axis_y; }
        }

        private mjMotionAxis m_axis_z = null;
        public mjMotionAxis AxisZ
        {
            get { return m_axis_z; }
        }

        /// <summary>
        /// Taken from m_cameras[0] with "as". InitialComponents subscribes to it at once, so a
        /// camera of another type fails there with a NullReferenceException.
        /// </summary>
        private mjMono16KCamera m_scan_camera = null;
        public mjMono16KCamera Camera
        {
            get { return m_scan_camera; }
        }

        /// <summary>
        /// Number of X trips in the current scan grid, which is the number of columns OnCaptureDone
        /// accepts. Only SetScanTrip changes it.
        /// </summary>
        private int m_scan_trip_num = 0;
        public int ScanTripNum
        {
            get { return m_scan_trip_num; }
        }

        /// <summary>
        /// Frames expected per X trip, which is the number of rows per column. A frame whose row
        /// cursor reaches this value is dropped.
        /// </summary>
        private int m_scan_trip_buffer_num = 0;
        public int ScanTripBufferNum
        {
            get { return m_scan_trip_buffer_num; }
        }

        /// <summary>
        /// One flag per X trip. OnCaptureDone sets a trip's flag once that trip's last frame has
        /// been stored, and SetScanTrip reallocates the array with every flag false.
        /// </summary>
        private bool[] m_now_trip_scan_done = null;

        /// <summary>
        /// 目前掃描時可執行直接行程的陣列
        /// </summary>
        public bool[] NowTripScanDone
        {
            get { return m_now_trip_scan_done; }
        }

        /// <summary>
        /// Column of the grid cell that the next arriving frame fills. OnCaptureDone moves it
        /// forward and SetScanTrip resets it to 0.
        /// </summary>
        private int m_now_scan_x_num = 0;
        public int NowScanXNum
        {
            get { return m_now_scan_x_num; }
        }

        /// <summary>
        /// Row of the next frame within the current column. It wraps to 0 when a column fills.
        /// </summary>
        private int m_now_scan_y_num = 0;
        public int NowScanYNum
        {
            get { return m_now_scan_y_num; }
        }

        /// <summary>
        /// Lighting channels 0, 1 and 2 of the base executor become back, front 1 and front 2 in
        /// InitialComponents.
        /// </summary>
        private mjLightingChannel m_light_back = null;
        /// <summary>
        /// 背光光源
        /// </summary>
        public mjLightingChannel LightBack
        {
            get { return m_light_back; }
        }

        private mjLightingChannel m_light_front1 = null;
        /// <summary>
        /// 前光光源 1
        /// </summary>
        public mjLightingChannel LightFront1
        {
            get { return m_light_front1; }
        }

        private mjLightingChannel m_light_front2 = null;
        /// <summary>
        /// 前光光源 2
        /// </summary>
        public mjLightingChannel LightFront2
        {
            get { return m_light_front2; }
        }

        /// <summary>
        /// Its yellow, green, red and buzzer pins are virtual outputs 0 to 3, wired in
        /// InitialComponents. The autorun thread turns it red on any failed step.
        /// </summary>
        private mjAlarmLamp m_alarm_lamp = new mjAlarmLamp();
        /// <summary>
        /// 警示燈
        /// </summary>
        public mjAlarmLamp AlarmLamp
        {
            get { return m_alarm_lamp; }
        }

        /// <summary>
        /// Virtual output 6 drives this cylinder and input 9 senses its active state. It has no
        /// normal pin or normal sensor.
        /// </summary>
        private mjCylinder m_align_cylinder_crosswise = new mjCylinder();
        /// <summary>
        /// 挪動
        /// </summary>
        public mjCylinder AlignClinderCrosswise
        {
            get { return m_align_cylinder_crosswise; }
        }

        /// <summary>
        /// Driven by virtual output 4 and sensed on input 8. Like the crosswise cylinder, it uses
        /// only the active side.
        /// </summary>
        private mjCylinder m_align_cylinder_vertical = new mjCylinder();
        /// <summary>
        /// 挪動到定位
        /// </summary>
        public mjCylinder AlignClinderVertical
        {
            get { return m_align_cylinder_vertical; }
        }

        /// <summary>
        /// Only the vacuum switch is wired, to virtual output 5. The blower, level pins and vacuum
        /// sensor are left empty.
        /// </summary>
        private mjVacuumTable m_vacuum_table = new mjVacuumTable();
        /// <summary>
        /// 真空吸氣
        /// </summary>
        public mjVacuumTable VacuumTable
        {
            get { return m_vacuum_table; }
        }

        /// <summary>
        /// Virtual input 0. Its SignalChanged handler recomputes the emergency output together with
        /// the other emergency input, input 7.
        /// </summary>
        private mjInputPin m_sensor_emg = null;
        /// <summary>
        /// 緊急停止感測器
        /// </summary>
        public mjInputPin SensorEMG
        {
            get { return m_sensor_emg; }
        }

        /// <summary>
        /// Start left and start right (inputs 1 and 2) form a two-hand start. The remaining buttons
        /// are start out (input 5), pause out (input 6) and reset out (input 3). They are used only
        /// through their SignalChanged handlers.
        /// </summary>
        private mjInputPin m_sensor_btn_start_l = null;
        private mjInputPin m_sensor_btn_start_r = null;
        private mjInputPin m_sensor_btn_start_out = null;
        private mjInputPin m_sensor_btn_pause_out = null;
        private mjInputPin m_sensor_btn_reset_out = null;

        /// <summary>
        /// Virtual input 4. When it turns active, OnDoorSignalChanged pauses autorun and raises the
        /// alarm.
        /// </summary>
        private mjInputPin m_sensor_door = null;
        /// <summary>
        /// 門檢感測器
        /// </summary>
        public mjInputPin SensorDoor
        {
            get { return m_sensor_door; }
        }

        private mjInputPin m_sensor_load_safety = null;
        /// <summary>
        /// 上料防護
        /// </summary>
        public mjInputPin SensorLoadSafity
        {
            get { return m_sensor_load_safety; }
        }

        private mjInputPin m_sensor_load_done = null;
        /// <summary>
        /// 上料完成
        /// </summary>
        public mjInputPin SensorLoadDone
        {
            get { return m_sensor_load_done; }
        }

        private mjInputPin m_sensor_unload_safety = null;
        /// <summary>
        /// 下料防護
        /// </summary>
        public mjInputPin SensorUnloadSafity
        {
            get { return m_sensor_unload_safety; }
        }

        private mjInputPin m_sensor_unload_done = null;
        /// <summary>
        /// 下料完成
        /// </summary>
        public mjInputPin SensorUnloadDone
        {
            get { return m_sensor_unload_done; }
        }

        private mjInputPin m_sensor_lul_online = null;
        /// <summary>
        /// AOI 使用 AUTO 模式訊號
        /// </summary>
        public mjInputPin SensorLULOnline
        {
            get { return m_sensor_lul_online; }
        }

        private mjInputPin m_sensor_lul_error = null;
        /// <summary>
        /// AOI 使用 AUTO 模式下的錯誤訊號
        /// </summary>
        public mjInputPin SensorLULError
        {
            get { return m_sensor_lul_error; }
        }

        private mjInputPin m_sensor_lul_emg = null;
        /// <summary>
        /// AOI 使用 AUTO 模式下的緊急停止訊號
        /// </summary>
        public mjInputPin SensorLULEmg
        {
            get { return m_sensor_lul_emg; }
        }

        /// <summary>
        /// Virtual output 8.
        /// </summary>
        private mjOutputPin m_lighting_pin = null;
        public mjOutputPin LightingPin
        {
            get { return m_lighting_pin; }
        }

        /// <summary>
        /// Each side counts as safe when its sensor is missing or active. For example, load safety
        /// present but inactive gives false no matter what the unload side reads, and both sensors
        /// null gives true.
        /// </summary>
        public bool IsLULSafity
        {
            get
            {
                // Inputs 10 and 12 are the two safety sensors checked here.
                if (m_sensor_load_safety != null &&
                    !m_sensor_load_safety.IsActive)
                {
                    return false;
                }


                if (m_sensor_unload_safety != null &&
                    !m_sensor_unload_safety.IsActive)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// OnInspectDone drives this pin and the NG pin from the panel result, checking each for
        /// null first.
        /// </summary>
        private mjOutputPin m_qualify_ok_pin = null;
        public mjOutputPin QualifyOk
        {
            get { return m_qualify_ok_pin; }
        }

        private mjOutputPin m_qualify_ng_pin = null;
        public mjOutputPin QualifyNg
        {
            get { return m_qualify_ng_pin; }
        }

        private mjOutputPin m_query_mark_pin = null;
        public mjOutputPin QueryMark
        {
            get { return m_query_mark_pin; }
        }

        /// <summary>
        /// When no pin is bound, each read returns a new, unbound mjOutputPin, so callers can set
        /// it without a null check. Nothing set on that object is kept between reads.
        /// </summary>
        private mjOutputPin m_park_pos_pin = null;
        public mjOutputPin ParkPositionSignal
        {
            get
            {
                if (m_park_pos_pin == null)
                {
                    return new mjOutputPin();
                }

                return m_park_pos_pin;
            }
        }

        /// <summary>
        /// Virtual output 12. The unload request pin is output 13.
        /// </summary>
        private mjOutputPin m_query_load_pin = null;
        public mjOutputPin QueryLoad
        {
            get { return m_query_load_pin; }
        }

        private mjOutputPin m_query_unload_pin = null;
        public mjOutputPin QueryUnload
        {
            get { return m_query_unload_pin; }
        }

        private mjOutputPin m_lul_pause_pin = null;
        public mjOutputPin LULPause
        {
            get { return m_lul_pause_pin; }
        }

        /// <summary>
        /// Virtual output 9.
        /// </summary>
        private mjOutputPin m_lul_error_pin = null;
        public mjOutputPin LULError
        {
            get { return m_lul_error_pin; }
        }

        /// <summary>
        /// Virtual output 7. OnEMGSignalChanged keeps it active while either emergency input is
        /// active.
        /// </summary>
        private mjOutputPin m_lul_emg_pin = null;
        public mjOutputPin LULEmg
        {
            get { return m_lul_emg_pin; }
        }

        /// <summary>
        /// The constructor links it to m_recipe and subscribes OnInspectDone to its InspectDone
        /// event. Frames, process parameters and panel results all pass through it.
        /// </summary>
        private aoiKernel m_kernel = new aoiKernel();
        public aoiKernel Kernel
        {
            get { return m_kernel; }
        }

        /// <summary>
        /// Shared with the kernel through LinkRecipe in the constructor. LoadRecipe, SaveRecipe and
        /// ResetRecipe act on this one object.
        /// </summary>
        private aoiRecipe m_recipe = new aoiRecipe();
        public aoiRecipe Recipe
        {
            get { return m_recipe; }
        }

        private double m_park_x = 0;
        /// <summary>
        /// Park 位置
        /// </summary>
        public double ParkX
        {
            // In Auto (mass production) mode the Auto park position is used. Every other mode uses the manual park
            // position. The same rule applies to ParkY and ParkZ.
            get
            {
                // m_produce_info is created in Initial, so reading ParkX, ParkY or ParkZ before
                // Initial throws a NullReferenceException.
                if (m_produce_info.Mode != aoiProduceMode.Auto)
                {
                    return m_park_x;
                }
                else
                {
                    return m_auto_park_x;
                }
            }
        }

        private double m_park_y = 0;
        /// <summary>
        /// Park 位置
        /// </summary>
        public double ParkY
        {
            get
            {
                if (m_produce_info.Mode != aoiProduceMode.Auto)
                {
                    return m_park_y;
                }
                else
                {
                    return m_auto_park_y;
                }
            }
        }

        private double m_park_z = 0;
        /// <summary>
        /// Park 位置
        /// </summary>
        public double ParkZ
        {
            get
            {
                if (m_produce_info.Mode != aoiProduceMode.Auto)
                {
                    return m_park_z;
                }
                else
                {
                    return m_auto_park_z;
                }
            }
        }

        /// <summary>
        /// Read from the AutoParkX/Y/Z keys of MotionDefine and returned by the Park properties
        /// only in Auto mode.
        /// </summary>
        private double m_auto_park_x = 0;
        private double m_auto_park_y = 0;
        private double m_auto_park_z = 0;

        /// <summary>
        /// Read from MotionDefine. The parameterless RunProcedureScan and DumpBuffer overloads use
        /// ReferenceX and ReferenceY as the scan start.
        /// </summary>
        private double m_reference_x = 0;
        /// <summary>
        /// 掃描 Reference 位置
        /// </summary>
        public double ReferenceX
        {
            get { return m_reference_x; }
        }

        private double m_reference_y = 0;
        /// <summary>
        /// 掃描 Reference 位置
        /// </summary>
        public double ReferenceY
        {
            get { return m_reference_y; }
        }

        private double m_reference_z = 0;
        /// <summary>
        /// 掃描 Reference 位置
        /// </summary>
        public double ReferenceZ
        {
            get { return m_reference_z; }
        }

        /// <summary>
        /// Read from MotionDefine as a double in milliseconds. The unload timeout below is read the
        /// same way.
        /// </summary>
        private double m_autoload_timeout_ms = 0;
        /// <summary>
        /// 自動上料 Timeout ms
        /// </summary>
        public double AutoLoadTimeoutMS
        {
            get { return m_autoload_timeout_ms; }
        }

        private double m_autounload_timeout_ms = 0;
        /// <summary>
        /// 自動下料 Timeout ms
        /// </summary>
        public double AutoUnloadTimeoutMS
        {
            get { return m_autounload_timeout_ms; }
        }

        /// <summary>
        /// Null until Initial, which builds it over the "Produce" folder under LogPath. Date,
        /// recipe name, lot ID and panel number in it make up every result folder path.
        /// </summary>
        private aoiProduceInfo m_produce_info = null;
        /// <summary>
        /// Recipe 生產相關資訊
        /// </summary>
        public aoiProduceInfo ProduceInfo
        {
            get { return m_produce_info; }
        }

        #endregion


        #region Thread Autorun

        /// <summary>
        /// Created by RunProcedureAutorun. Cloae joins it when it is not null.
        /// </summary>
        private Thread m_thread_autorun = null;

        /// <summary>
        /// The autorun loop ends only when this flag and m_is_autorun_enable_leave are both true
        /// after a step has run. Step 900 sets both.
        /// </summary>
        private bool m_is_stop_autorun = false;
        /// <summary>
        /// 停止量產
        /// </summary>
        public bool IsStopAutorun
        {
            get { return m_is_stop_autorun; }
            set { m_is_stop_autorun = value; }
        }

        /// <summary>
        /// The autorun steps set this true only where no queued procedure is in flight: after park,
        /// once inspection is idle, after unload, and at step 70 when paused with stop requested. A
        /// stop request therefore waits for a procedure to finish and is never acted on mid-way.
        /// </summary>
        private bool m_is_autorun_enable_leave = false;
        /// <summary>
        /// 量產可停止
        /// </summary>
        public bool IsAutorunEnableLeave
        {
            get { return m_is_autorun_enable_leave; }
            set { m_is_autorun_enable_leave = value; }
        }

        /// <summary>
        /// Steps 1, 10, 50 and 70 do nothing while this is true. The pause button and the door set
        /// it; the start-out button clears it when no alarm is raised, and the reset button clears
        /// it when the door is inactive.
        /// </summary>
        private bool m_is_autorun_pause = false;
        /// <summary>
        /// 量產暫停
        /// </summary>
        public bool IsAutorunPause
        {
            get { return m_is_autorun_pause; }
            set { m_is_autorun_pause = value; }
        }

        /// <summary>
        /// Set only when the door turns active. While it is true the start-out button cannot
        /// resume, and only reset with the door inactive clears it.
        /// </summary>
        private bool m_is_autorun_alarm = false;

        /// <summary>
        /// Numeric state of ThreadAutorun. 0, 1, 2 park; 10, 20 load; 30, 40 wait for inspection;
        /// 50, 60 scan; 70, 80 unload; 900 abort.
        /// </summary>
        private int m_autorun_run_step = 0;
        /// <summary>
        /// False from the moment a scan starts until OnInspectDone finishes that panel. Step 40
        /// waits for it, so the next scan cannot begin before the previous result has been written.
        /// </summary>
        private bool m_is_inspect_idle = false;

        private aoiAutorunStep m_autorun_step = aoiAutorunStep.Idle;
        /// <summary>
        /// Autorun 目前步驟
        /// </summary>
        public aoiAutorunStep AutorunStep
        {
            get { return m_autorun_step; }
            set { m_autorun_step = value; }
        }

        private string m_autorun_message = "";
        /// <summary>
        /// Autorun 目前訊息
        /// </summary>
        public string AutorunMessage
        {
            get { return m_autorun_message; }
            set
            {
                m_autorun_message = value;
                // Raised on every assignment, even when the value is unchanged. It runs on
                // whichever thread sets the message: the autorun thread or an input-pin handler.
                if (AutorunTestUpdate != null)
                {
                    AutorunTestUpdate(this, EventArgs.Empty);
                }
            }
        }
        #endregion


        /// <summary>
        /// 觸發按下啟動按鈕事件
        /// </summary>
        public event EventHandler BTNStartPressed;

        /// <summary>
        /// 完成影像掃描事件通知
        /// </summary>
        public event CaptureDoneEventHandler CaptureDone;

        /// <summary>
        /// 量測測試製程訊息 Event
        /// </summary>
        public event ProcedureMessageEventHandler ProcedureMessage;

        /// <summary>
        /// 量產結束事件通知
        /// </summary>
        public event EventHandler AutorunFinish;

        /// <summary>
        /// 量產過程有更新狀態事件
        /// </summary>
        public event EventHandler AutorunUpdate;

        /// <summary>
        /// 量產過程有更新訊息事件
        /// </summary>
        public event EventHandler AutorunTestUpdate;

        public bool IsTestGrab = false;
        /// <summary>
        /// Set when inspection starts (autorun step 50 or ProcessInspect). m_insp_img_final_time is
        /// set when the last frame of the grid arrives, and OnInspectDone measures durations from
        /// both.
        /// </summary>
        private DateTime m_insp_start_time;
        private DateTime m_insp_img_final_time;

        #region Main worker

        /// <summary>
        /// AOI 主程式工作處理類別
        /// </summary>
        public aoiWorker()
        {
            m_name = "AOI";

            // Linking happens before anything else, so the kernel's recipe and m_recipe are tied
            // for the worker's whole lifetime.
            m_kernel.LinkRecipe(m_recipe);
            m_kernel.InspectDone += new EventHandler(OnInspectDone);
        }

        /// <summary>
        /// 初始化工作處理核心程式
        /// </summary>
        /// <param name="setting_file">Load 機器設定檔名稱</param>
        /// <returns>True : 成功; False : 錯誤</returns>
        public override bool Initial(string setting_file)
        {
            // A missing file fails before any device or base initialisation runs.
            if (!File.Exists(setting_file))
            {
                this.LastError = "lose setup file!!";
                return false;
            }

            IniFile ini_reader = new IniFile();
            ini_reader.Load(setting_file);
            // The machine file is looked up next to the settings file. For example, settings
            // "cfg\aoi.ini" with MachineInfo "machine.ini" gives "cfg\machine.ini".
            string machine_path = string.Format("{0}\\{1}", Path.GetDirectoryName(setting_file), ini_reader["Info"]["MachineInfo"].ValueString);

            // On failure this returns without setting LastError here, so any message comes from
            // the base class.
            if (!base.Initial(machine_path))
            {
                return false;
            }
            base.WriteLog(string.Format("System initial"));

            // The kernel is initialised from the same settings file and only after the base
            // succeeds. Its error text is copied into LastError.
            if (!m_kernel.Initial(setting_file))
            {
                this.LastError = m_kernel.LastError;
                return false;
            }

            // A second IniFile instance reads the same file to get the "FS" section. The folder
            // paths exist only from this point, so nothing above can use them.
            IniFile ini_file = new IniFile();
            ini_file.Load(setting_file);
            m_setting_fs.Load(ini_file["FS"]);

            // Built before its Mode is set. Mode comes from used info, which must therefore be
            // loaded first.
            m_produce_info = new aoiProduceInfo(string.Format("{0}\\Produce", m_setting_fs.LogPath));
            m_used_info.Load(string.Format("{0}\\aoiUsedInfo.ini", m_setting_fs.InfoPath));
            m_produce_info.Mode = m_used_info.ProduceMode;
            // Loads only the machine-wide process parameters. UpdateProcessParam later reloads
            // them and adds the recipe's own file.
            m_kernel.ProcParam.Load(string.Format("{0}\\aoiProcessParam.ini", m_setting_fs.InfoPath));

            return true;
        }

        /// <summary>
        /// 關閉工作處理核心程式
        /// </summary>
        public override void Cloae()
        {
            // stop thread autorun, before the devices and the kernel it uses are closed
            m_is_autorun_enable_leave = true;
            m_is_stop_autorun = true;
            // The join returns only once the loop sees both flags true. A step that sets
            // enable-leave back to false (1, 10 or 50 when not paused) delays the exit until a
            // later step sets it true again, for example when the queued park or load reaches
            // Ready.
            if (m_thread_autorun != null) m_thread_autorun.Join();

            base.WriteLog(string.Format("System close"));
            // The recipe and panel state are reset and used info is saved before the base shuts
            // down devices. The kernel is closed last, after the base.
            ResetRecipe();
            m_used_info.Save();
            base.Cloae();

            m_kernel.Close();
        }

        /// <summary>
        /// 依設定檔初始化利用到的機器定義
        /// </summary>
        /// <param name="ini_reader">Load 機器定義檔名稱</param>
        /// <returns>True : 成功; False : 錯誤</returns>
        protected override bool InitialMachineInfo(IniFile ini_reader)
        {
            if (!base.InitialMachineInfo(ini_reader))
            {
                return false;
            }

            // Every position and timeout is read from the MotionDefine section of the machine
            // file. Park and AutoPark are kept apart so the Park properties can choose by produce
            // mode.
            SectionData machine_define = ini_reader["MotionDefine"];
            m_park_x = machine_define["ParkX"].ValueDouble;
            m_park_y = machine_define["ParkY"].ValueDouble;
            m_park_z = machine_define["ParkZ"].ValueDouble;
            m_auto_park_x = machine_define["AutoParkX"].ValueDouble;
            m_auto_park_y = machine_define["AutoParkY"].ValueDouble;
            m_auto_park_z = machine_define["AutoParkZ"].ValueDouble;
            m_reference_x = machine_define["ReferenceX"].ValueDouble;
            m_reference_y = machine_define["ReferenceY"].ValueDouble;
            m_reference_z = machine_define["ReferenceZ"].ValueDouble;
            m_autoload_timeout_ms = machine_define["AutoLoadTimeoutMS"].ValueDouble;
            m_autounload_timeout_ms = machine_define["AutoUnloadTimeoutMS"].ValueDouble;

            return true;
        }

        /// <summary>
        /// 依據機器定義設定初始使用到的零件
        /// </summary>
        /// <returns>True : 成功; False : 錯誤</returns>
        protected override bool InitialComponents()
        {
            // Every device below is bound by fixed index into the base executor's lists. A shorter
            // list throws ArgumentOutOfRangeException or IndexOutOfRangeException here.
            m_axis_x = m_motion_axes[0];
            m_axis_y = m_motion_axes[1] as mjScanAxis;
            m_axis_z = m_motion_axes[2];

            m_scan_camera = m_cameras[0] as mjMono16KCamera;
            // Every frame the camera delivers from now on goes to OnCaptureDone.
            m_scan_camera.CaptureDone += new mjCaptureDoneEventHandler(OnCaptureDone);
            // The camera acquires continuously but is triggered per line, so frames follow the
            // scan axis motion rather than a free-running timer.
            m_scan_camera.SetAcquisitionMode(mjAcquisitionMode.Continuous, mjAcquisitionTriggerMode.Line); //外部同步時使用

            m_light_back = m_lighting_channels[0];
            m_light_front1 = m_lighting_channels[1];
            m_light_front2 = m_lighting_channels[2];
            // Output map: 0–3 alarm lamp, 4 vertical cylinder, 5 vacuum, 6 crosswise cylinder, 7
            // emergency, 8 lighting, 9 error, 12 and 13 load and unload requests.
            m_alarm_lamp.YellowLightPin = m_virtual_io_device.OutputPins[0];
            m_alarm_lamp.GreenLightPin = m_virtual_io_device.OutputPins[1];
            m_alarm_lamp.RedLightPin = m_virtual_io_device.OutputPins[2];
            m_alarm_lamp.BuzzerPin = m_virtual_io_device.OutputPins[3];

            m_align_cylinder_crosswise.ActivePin = m_virtual_io_device.OutputPins[6];
            m_align_cylinder_crosswise.NormalPin = null;
            m_align_cylinder_crosswise.ActiveSensor = m_virtual_io_device.InputPins[9];
            m_align_cylinder_crosswise.NormalSensor = null;

            m_align_cylinder_vertical.ActivePin = m_virtual_io_device.OutputPins[4];
            m_align_cylinder_vertical.NormalPin = null;
            m_align_cylinder_vertical.ActiveSensor = m_virtual_io_device.InputPins[8];
            m_align_cylinder_vertical.NormalSensor = null;

            m_vacuum_table.BlowerPin = null;
            m_vacuum_table.VacuumSwitchPin = m_virtual_io_device.OutputPins[5];
            m_vacuum_table.VacuumLevelPins.Clear();
            m_vacuum_table.VacuumSensor = null;

            // Input map: 0 emergency, 1–2 start left/right, 3 reset, 4 door, 5 start out, 6 pause
            // out, 7 external emergency, 8–9 cylinder sensors, 10–15 load/unload and online
            // signals.
            m_sensor_emg = m_virtual_io_device.InputPins[0];
            m_sensor_btn_start_l = m_virtual_io_device.InputPins[1];
            m_sensor_btn_start_r = m_virtual_io_device.InputPins[2];
            m_sensor_btn_reset_out = m_virtual_io_device.InputPins[3];
            m_sensor_door = m_virtual_io_device.InputPins[4];

            m_sensor_btn_start_out = m_virtual_io_device.InputPins[5];
            m_sensor_btn_pause_out = m_virtual_io_device.InputPins[6];
            m_sensor_lul_emg = m_virtual_io_device.InputPins[7];

            m_sensor_load_safety = m_virtual_io_device.InputPins[10];
            m_sensor_load_done = m_virtual_io_device.InputPins[11];
            m_sensor_unload_safety = m_virtual_io_device.InputPins[12];
            m_sensor_unload_done = m_virtual_io_device.InputPins[13];
            m_sensor_lul_error = m_virtual_io_device.InputPins[14];
            m_sensor_lul_online = m_virtual_io_device.InputPins[15];

            m_lighting_pin = m_virtual_io_device.OutputPins[8];
            m_query_load_pin = m_virtual_io_device.OutputPins[12];
            m_query_unload_pin = m_virtual_io_device.OutputPins[13];

            m_lul_emg_pin = m_virtual_io_device.OutputPins[7];         
            m_lul_error_pin = m_virtual_io_device.OutputPins[9];

            // Both emergency sources share one handler, so a change on either recomputes the
            // output from both.
            m_sensor_emg.SignalChanged += OnEMGSignalChanged;
            m_sensor_lul_emg.SignalChanged += OnEMGSignalChanged;
            m_sensor_door.SignalChanged += OnDoorSignalChanged;

            // Both start buttons share one handler, which fires only when both are held.
            m_sensor_btn_start_l.SignalChanged += OnStartBTNSignalChanged;
            m_sensor_btn_start_r.SignalChanged += OnStartBTNSignalChanged;
            m_sensor_btn_start_out.SignalChanged += OnBTNStartOutSignalChanged;
            m_sensor_btn_pause_out.SignalChanged += OnBTNPauseOutSignalChanged;
            m_sensor_btn_reset_out.SignalChanged += OnBTNResetOutSignalChanged;

            return true;
        }

        /// <summary>
        /// 更新目前量測儀器或機構狀態資訊
        /// </summary>
        protected override void RefreshStatus()
        {
            // The base status is refreshed first. The two reads below discard their values, so
            // only the work the IsActive getters do on each refresh remains.
            base.RefreshStatus();

            _ = m_sensor_emg.IsActive;
            _ = m_sensor_door.IsActive;
        }

        /// <summary>
        /// 啟動製程有發生的 Event 處理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">啟動製程參數</param>
        protected override void OnMotionStart(object sender, mjMotionEventArgs e)
        {
            // Identify is unboxed as aoiProcedureDefine. A value of another type throws before the
            // base handler runs.
            aoiProcedureDefine define = (aoiProcedureDefine)e.Motion.Identify;
            base.OnMotionStart(sender, e);
            base.WriteLog(string.Format("Procedure {0} start", define.ToString()));
        }

        /// <summary>
        /// 完成製程有發生的 Event 處理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">完成製程參數</param>
        protected override void OnMotionDone(object sender, mjMotionEventArgs e)
        {
            aoiProcedureDefine define = (aoiProcedureDefine)e.Motion.Identify;
            mjMotionStepState state = e.Motion.State;

            base.OnMotionDone(sender, e);
            base.WriteLog(string.Format("Procedure {0} end", define.ToString()));
        }

        private void OnEMGSignalChanged(object sender, EventArgs e)
        {
            // The output follows the OR of both inputs. Emergency active with the external one
            // inactive keeps it on; it turns off only when both are inactive.
            m_lul_emg_pin.Active = m_sensor_emg.IsActive || m_sensor_lul_emg.IsActive;
        }

        private void OnStartBTNSignalChanged(object sender, EventArgs e)
        {
            // Acts on the change that completes the pair. Pressing left alone does nothing;
            // pressing right while left is held raises BTNStartPressed once.
            if (m_sensor_btn_start_l.IsActive && m_sensor_btn_start_r.IsActive && BTNStartPressed != null)
            {
                BTNStartPressed(this, EventArgs.Empty);
            }
        }

        private void OnBTNStartOutSignalChanged(object sender, EventArgs e)
        {
            // Only the press, not the release, is acted on. An active alarm blocks resuming, so
            // the door alarm needs the reset button first.
            if (m_sensor_btn_start_out.IsActive == true &&
                m_is_autorun_alarm == false)
            {
                m_is_autorun_pause = false;
                AutorunMessage = "继续运行";
            }
        }

        private void OnBTNPauseOutSignalChanged(object sender, EventArgs e)
        {
            if (m_sensor_btn_pause_out.IsActive == true)
            {
                m_is_autorun_pause = true;
                AutorunMessage = "暂停";
            }
        }

        private void OnBTNResetOutSignalChanged(object sender, EventArgs e)
        {
            if (m_sensor_btn_reset_out.IsActive == true)
            {
                // Reset clears alarm and pause only with the door inactive. With the door still
                // active, it only reports the door fault and leaves autorun paused.
                if (m_sensor_door.IsActive == false)
                {
                    m_is_autorun_alarm = false;
                    m_is_autorun_pause = false;
                    AutorunMessage = "消除警报, 继续运行";
                }
                else
                {
                    AutorunMessage = "门检异常";
                }
            }
        }

        private void OnDoorSignalChanged(object sender, EventArgs e)
        {
            // Only the door turning active acts. Closing it again neither resumes nor clears the
            // alarm.
            if (m_sensor_door.IsActive == true)
            {
                m_is_autorun_pause = true;
                m_is_autorun_alarm = true;
                AutorunMessage = "门检异常";
            }
        }
        #endregion


        #region Thread Grab

        private void OnCaptureDone(object sender, mjCaptureDoneEventArgs e)
        {
            // Runs on the camera's callback thread or on the buffer and offline replay threads.
            // The grid cursor is therefore moved from whichever source is delivering.
            base.WriteLog(string.Format("侦错影像索引, X:{0}, Y:{1}", m_now_scan_x_num, m_now_scan_y_num));

            // Frames arriving after the grid is full, or when SetScanTrip gave zero trips, are
            // logged and dropped without moving the cursor.
            if (m_now_scan_x_num >= m_scan_trip_num)
            {
                base.WriteLog(string.Format("影像超出索引, X:{0}, Y:{1}", m_now_scan_x_num, m_now_scan_y_num));
                return;
            }


            if (m_now_scan_y_num >= m_scan_trip_buffer_num)
            {
                base.WriteLog(string.Format("影像超出索引, X:{0}, Y:{1}", m_now_scan_x_num, m_now_scan_y_num));
                return;
            }

            // The frame is placed at the current grid cell and the kernel receives the raw
            // pointer, size and pitch. The pointer must still be valid during this call.
            m_kernel.AddFrame(m_now_scan_x_num, m_now_scan_y_num, e.ImagePtr, e.ImageWidth, e.ImageHeight, e.ImagePitch);

            if (CaptureDone != null)
            {
                CaptureDone(this, new CaptureDoneEventArgs(e.ImageID, m_now_scan_x_num, m_now_scan_y_num, e.ImageWidth, e.ImageHeight, e.ImagePitch, e.ImagePtr));
            }

            // Advances row-first. With 3 trips of 4 frames, frames 1–4 fill X0 rows 0–3; frame 4
            // marks trip 0 done and moves to X1, Y0. After frame 12 the cursor sits at X3, which
            // marks the scan complete.
            if (m_now_scan_y_num >= m_scan_trip_buffer_num - 1)
            {
                m_now_trip_scan_done[m_now_scan_x_num] = true;

                m_now_scan_y_num = 0;
                m_now_scan_x_num++;
            }
            else
            {
                m_now_scan_y_num++;
            }

            if (m_now_scan_x_num >= m_scan_trip_num)
            {
                // The time of the last frame starts the "after scan" measurement that
                // OnInspectDone logs.
                m_insp_img_final_time = DateTime.Now;
            }
        }

        #endregion

        #region Procedure Procedure

        private void OnInspectDone(object sender, EventArgs e)
        {

            // In ignore mode there is no dump, no pin change and no log update. The inspection is
            // still marked idle so autorun step 40 can go on.
            if (m_kernel.IsIgnoreInsp == true)
            {
                m_is_inspect_idle = true;
                return;
            }

            // Result folder is ResultPath\yyyyMMdd\recipe\lot\PanelNNN. PanelNum 7 gives Panel007,
            // the same pattern GetProduceMaxPanelID parses back.
            string dir_path = string.Format("{0}\\{1}\\{2}\\{3}\\Panel{4}", m_setting_fs.ResultPath,
                m_produce_info.Date.ToString("yyyyMMdd"), m_produce_info.RecipeName, m_produce_info.LotID, m_produce_info.PanelNum.ToString("000"));

            // Both durations are taken before the dump. The totals below include the dump, so the
            // difference shows how long DumpResult took.
            double time_end = (DateTime.Now - m_insp_start_time).TotalSeconds;           //執行DumpResult 前的時間
            double img_time_end = (DateTime.Now - m_insp_img_final_time).TotalSeconds;   //掃描出料之前的時間

            DateTime time_test = DateTime.Now;
            m_kernel.DumpResult(dir_path, m_produce_info.PanelNum);
            Console.WriteLine("DumpResult: {0} sec", (DateTime.Now - time_test).TotalSeconds);
            double time_total = (DateTime.Now - m_insp_start_time).TotalSeconds; //檢圖的全部時間
            double time_img_total = (DateTime.Now - m_insp_img_final_time).TotalSeconds; //檢圖+影像全部的時間

            Console.WriteLine("insp done: {0} sec", time_end);
            Console.WriteLine("insp done and dump result: {0} sec",time_total);
            Console.WriteLine("img done insp done: {0} sec", img_time_end);
            Console.WriteLine("img done insp done and dump result: {0} sec", time_img_total);

            WriteLog(string.Format("After scan done still {0} sec", img_time_end));
            // Only OK and NG change the qualify pins. Any other result leaves them as the previous
            // panel set them.
            if (m_kernel.ProcPanel.ProcessPanelResult == aoiProcessPanelResult.OK)
            {
                if (m_qualify_ok_pin != null)
                {
                    m_qualify_ok_pin.Active = true;
                }

                if (m_qualify_ng_pin != null)
                {
                    m_qualify_ng_pin.Active = false;
                }
            }
            else if (m_kernel.ProcPanel.ProcessPanelResult == aoiProcessPanelResult.NG)
            {
                if (m_qualify_ok_pin != null)
                {
                    m_qualify_ok_pin.Active = false;
                }

                if (m_qualify_ng_pin != null)
                {
                    m_qualify_ng_pin.Active = true;
                }
            }

            // The panel result is stored under the current PanelNum and the log is saved at once.
            m_produce_info.SetPanelResult(m_produce_info.PanelNum, m_kernel.ProcPanel.ProcessPanelResult);
            m_produce_info.SaveLog();

            // Set last, so autorun cannot start the next scan until the result and log are
            // written.
            m_is_inspect_idle = true;
        }

        #endregion

        #region Function method

        /// <summary>
        /// Raises ProcedureMessage with the procedure and text when any handler is attached.
        /// Otherwise it does nothing.
        /// </summary>
        public void TriggerProcedureMessage(aoiProcedureDefine procedure, string msg)
        {
            if (ProcedureMessage != null)
            {
                ProcedureMessage(this, new ProcedureMessageEventArgs(procedure, msg));
            }
        }

        /// <summary>
        /// 設定掃描行程數量
        /// </summary>
        /// <param name="scan_trip_num">掃描軸移動行程數量</param>
        /// <param name="scan_trip_buffer_num">一次行程內, 要備份影像數量</param>
        public void SetScanTrip(int scan_trip_num, int scan_trip_buffer_num)
        {
            // Call before the frames of a new scan arrive. OnCaptureDone relies on these sizes,
            // the done array and a cursor at 0. A negative trip count makes the array allocation
            // throw OverflowException.
            m_scan_trip_num = scan_trip_num;
            m_scan_trip_buffer_num = scan_trip_buffer_num;

            m_now_trip_scan_done = new bool[m_scan_trip_num];
            Array.Clear(m_now_trip_scan_done, 0, m_now_trip_scan_done.Length);

            // Resetting the cursor here means the next frame always lands in cell X0, Y0, whatever
            // a previous scan left behind.
            m_now_scan_x_num = 0;
            m_now_scan_y_num = 0;
        }

        /// <summary>
        /// 執行 Home 動作
        /// </summary>
        public void RunProcedureHome()
        {
            // Only queues the procedure; the base executor runs it. Callers detect completion
            // through the executor state, as the autorun steps do.
            AddToRun(new aoiProcedureHome(this));
        }

        /// <summary>
        /// 執行 Park 動作
        /// </summary>
        public void RunProcedurePark()
        {
            AddToRun(new aoiProcedurePark(this));
        }

        /// <summary>
        /// 執行 Scan 動作
        /// </summary>
        /// <param name="scan_start_x">掃描起始 X 坐標 (MM)</param>
        /// <param name="scan_start_y">掃描起始 Y 坐標 (MM)</param>
        /// <param name="scan_trip_x_ary">掃描軸坐標陣列 (MM)</param>
        /// <param name="scan_trip_buffer_count">備份影像數量</param>
        public void RunProcedureScan(double scan_start_x, double scan_start_y, double[] scan_trip_x_ary, int scan_trip_buffer_count, double thickness)
        {
            // The grid is sized from the number of X positions and reset before the procedure is
            // queued. Frames from this scan therefore start at cell X0, Y0.
            SetScanTrip(scan_trip_x_ary.Length, scan_trip_buffer_count);
            AddToRun(new aoiProcedureScan(this, scan_start_x, scan_start_y, scan_trip_x_ary, scan_trip_buffer_count, thickness));
        }

        /// <summary>
        /// 執行 Scan 動作
        /// </summary>
        public void RunProcedureScan()
        {
            // The recipe supplies the grid size (FrameNumX by FrameNumY), the strip X positions
            // and the thickness. The start position is the reference position.
            SetScanTrip(m_kernel.Recipe.FrameNumX, m_kernel.Recipe.FrameNumY);
            AddToRun(new aoiProcedureScan(this, m_reference_x, m_reference_y, m_kernel.Recipe.StripPositionXMM, m_kernel.Recipe.FrameNumY, m_kernel.Recipe.PanelThicknessMM));
        }

        private void ThreadAutorun()
        {
            // Counts finished unload cycles. The panel number is advanced at step 50 only from the
            // second panel on, because RunProcedureAutorun already set the first. With pnl_id 5
            // the panels are 5, 6, 7 and so on.
            int done_inspect = 0;
            // Flags left over from a previous run are cleared, including pause and alarm, so a new
            // run starts unpaused.
            m_autorun_run_step = 0;
            m_is_autorun_enable_leave = false;
            m_is_autorun_pause = false;
            m_is_autorun_alarm = false;

            while (true)
            {
                switch (m_autorun_run_step)
                {
                    case 0:
                        {
                            AutorunMessage = "开始量产";
                            m_autorun_step = aoiAutorunStep.Idle;
                            if (AutorunUpdate != null)
                            {
                                AutorunUpdate(this, EventArgs.Empty);
                            }
                            // Step 0 is also where each unload cycle returns, so every panel
                            // starts with a park move.
                            m_autorun_run_step = 1;
                        }
                        break;

                    case 1:
                        {
                            if (m_is_autorun_pause != true)
                            {
                                AutorunMessage = string.Format("{0}", "移到待命位");
                                m_is_autorun_enable_leave = false;
                                AddToRun(new aoiProcedurePark(this));
                                m_autorun_run_step = 2;
                            }
                        }
                        break;

                    case 2:
                        {
                            // Ready means the queued procedure has finished. IsError then tells
                            // success from failure, and any failure turns the lamp red and ends
                            // the run through step 900.
                            if (m_state == mjMotionExecuteState.Ready)
                            {
                                if (!IsError)
                                {
                                    AutorunMessage = string.Format("{0}", "移到待命位完成");
                                    m_is_autorun_enable_leave = true;
                                    m_autorun_run_step = 10;
                                }
                                else
                                {
                                    m_alarm_lamp.SetLightRed();
                                    AutorunMessage = "移到待命位异常, 程序终止\r\n" + LastError;
                                    m_autorun_run_step = 900;
                                }
                            }
                        }
                        break;

                    case 10:
                        {
                            if (m_is_autorun_pause == false)
                            {
                                AutorunMessage = "开始入料";
                                m_is_autorun_enable_leave = false;
                                // Loading can run while the previous panel is still being
                                // inspected. Only scanning has to wait for the inspection to
                                // finish.
                                AddToRun(new aoiProcedureAutoLoad(this));
                                m_autorun_run_step = 20;
                            }
                        }
                        break;

                    case 20:
                        {
                            if (m_state == mjMotionExecuteState.Ready)
                            {
                                if (!IsError)
                                {
                                    AutorunMessage = string.Format("{0}", "入料完成");
                                    m_autorun_run_step = 30;
                                }
                                else
                                {
                                    m_alarm_lamp.SetLightRed();
                                    AutorunMessage = "入料异常, 程序终止\r\n" + LastError;
                                    m_autorun_run_step = 900;
                                }
                            }
                        }
                        break;

                    case 30:
                        {
                            AutorunMessage = "等待检测系统待命";
                            m_autorun_step = aoiAutorunStep.WaitingScan;
                            if (AutorunUpdate != null)
                            {
                                AutorunUpdate(this, EventArgs.Empty);
                            }

                            m_autorun_run_step = 40;
                        }
                        break;

                    case 40:
                        {
                            // Waits for OnInspectDone of the previous panel. On the first pass
                            // RunProcedureAutorun has already set the flag true, so it passes at
                            // once.
                            if (m_is_inspect_idle == true)
                            {
                                AutorunMessage = "检测系统待命";
                                m_is_autorun_enable_leave = true;
                                m_autorun_run_step = 50;
                            }
                        }
                        break;

                    case 50:
                        {
                            if (m_is_autorun_pause == false)
                            {
                                AutorunMessage = "开始扫描检测";
                                m_is_autorun_enable_leave = false;
                                m_autorun_step = aoiAutorunStep.Scan;
                                if (AutorunUpdate != null)
                                {
                                    AutorunUpdate(this, EventArgs.Empty);
                                }

                                if (done_inspect > 0)
                                {
                                    // A value of -1 makes ProduceNextPanel increment the panel
                                    // number rather than set it.
                                    ProduceNextPanel(-1);
                                }

                                m_kernel.PrepareInspect();
                                WriteLog(string.Format("执行检测, Panel_ID:{0}", m_produce_info.PanelNum));
                                m_insp_start_time = DateTime.Now;
                                // Cleared before the scan is queued, so step 40 of the next cycle
                                // waits for this panel's OnInspectDone.
                                m_is_inspect_idle = false;
                                RunProcedureScan();
                                // When the base executor is not online, frames for this recipe are
                                // replayed from OfflineDataPath on a separate thread while the
                                // scan procedure runs.
                                if (!m_online)
                                {
                                    string data_path = string.Format("{0}\\{1}", m_setting_fs.OfflineDataPath, m_recipe.Name);
                                    ProcessOfflineImage(data_path);
                                }
                                m_autorun_run_step = 60;
                            }
                        }
                        break;

                    case 60:
                        {
                            // Completion here means only that the scan motion has finished. The
                            // kernel may still be inspecting while unload proceeds.
                            if (m_state == mjMotionExecuteState.Ready)
                            {
                                if (!IsError)
                                {
                                    m_autorun_step = aoiAutorunStep.Idle;
                                    if (AutorunUpdate != null)
                                    {
                                        AutorunUpdate(this, EventArgs.Empty);
                                    }
                                    m_autorun_run_step = 70;
                                }
                                else
                                {
                                    m_alarm_lamp.SetLightRed();
                                    AutorunMessage = "取像异常, 程序终止\r\n" + LastError;
                                    m_autorun_run_step = 900;
                                }
                            }
                        }
                        break;

                    case 70:
                        {
                            if (m_is_autorun_pause == false)
                            {
                                AutorunMessage = "开始出料";

                                AddToRun(new aoiProcedureAutoUnload(this));
                                m_autorun_run_step = 80;
                            }
                            else if (m_is_stop_autorun)
                            {
                                m_is_autorun_enable_leave = true;
                            }
                        }
                        break;

                    case 80:
                        {
                            if (m_state == mjMotionExecuteState.Ready)
                            {
                                if (!IsError)
                                {
                                    AutorunMessage = "出料完成";

                                    done_inspect++;
                                    m_is_autorun_enable_leave = true;
                                    m_autorun_run_step = 0;
                                }
                                else
                                {
                                    m_alarm_lamp.SetLightRed();
                                    AutorunMessage = "出料异常, 程序终止\r\n" + LastError;
                                    m_autorun_run_step = 900;
                                }
                            }
                        }
                        break;

                    case 900:
                        {
                            // Both flags are forced true, so the check below ends the loop in this
                            // same pass.
                            m_is_autorun_enable_leave = true;
                            m_is_stop_autorun = true;
                        }
                        break;
                }

                // Checked after every step. Even when stop has already been requested, the loop
                // keeps running until a step leaves enable-leave true.
                if (m_is_autorun_enable_leave && m_is_stop_autorun)
                {
                    m_autorun_step = aoiAutorunStep.Idle;
                    break;
                }
                // The state machine polls every few milliseconds instead of blocking on events.
                Thread.Sleep(3);
            }

            // Raised on the autorun thread after the loop exits, whether it stopped on request or
            // after an error.
            if (AutorunFinish != null)
            {
                AutorunFinish(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// 執行量產 Autorun: Load -> Scan -> Unload
        /// </summary>
        public void RunProcedureAutorun(int pnl_id)
        {
            m_is_stop_autorun = false;
            // Setting idle true lets the first pass through step 40 go on without a previous
            // inspection.
            m_is_inspect_idle = true;

            UpdateProcessParam();
            // A positive pnl_id fixes the first panel's number; zero or a negative value advances
            // from the current number.
            ProduceNextPanel(pnl_id);

            m_thread_autorun = new Thread(ThreadAutorun);
            m_thread_autorun.Name = string.Format("ThreadAutorun");
            m_thread_autorun.Priority = ThreadPriority.Normal;
            m_thread_autorun.Start();
        }

        /// <summary>
        /// 更新影像處理參數設定
        /// </summary>
        public void UpdateProcessParam()
        {
            // The machine-wide file is loaded first and the recipe folder's copy second. The
            // recipe file is therefore the last word on anything it sets.
            m_kernel.ProcParam.Load(string.Format("{0}\\aoiProcessParam.ini", m_setting_fs.InfoPath));
            m_kernel.ProcParam.Load(string.Format("{0}\\{1}\\aoiProcessParam.ini", m_setting_fs.RecipePath, m_recipe.Name));
        }

        /// <summary>
        /// 取出顯示用 Recipe
        /// </summary>
        /// <param name="name"></param>
        /// <param name="is_new"></param>
        /// <returns></returns>
        public aoiRecipe LoadDisplayRecipe(string name, bool is_new)
        {
            aoiRecipe temp = new aoiRecipe();
            // A new recipe is returned empty. Otherwise it is loaded from the recipe folder with
            // the flag set to true.
            if (is_new == false)
            {
                temp.Load(string.Format("{0}\\{1}", m_setting_fs.RecipePath, name), true);
            }

            return temp;
        }

        /// <summary>
        /// 取出預覽用 Recipe
        /// </summary>
        /// <param name="name"></param>
        /// <param name="is_new"></param>
        /// <returns></returns>
        public aoiRecipe LoadPreviewRecipe(string name, bool is_new)
        {
            aoiRecipe temp = new aoiRecipe();
            // New recipes are previewed from the CAM recipe folder and existing ones from the
            // recipe folder, both loaded with the flag set to false.
            if (is_new == true)
            {
                temp.Load(string.Format("{0}\\{1}", m_setting_fs.CAMRecipePath, name), false);
            }
            else
            {
                temp.Load(string.Format("{0}\\{1}", m_setting_fs.RecipePath, name), false);
            }

            return temp;
        }

        /// <summary>
        /// 設定新的 Recipe: 意指第一次讀取檢測料號參數資訊
        /// </summary>
        /// <param name="load_name">讀取 Recipe 名稱</param>
        /// <param name="set_name">儲存 Recipe 名稱</param>
        /// <param name="width">玻璃寬度 (mm)</param>
        /// <param name="height">玻璃高度 (mm)</param>
        /// <param name="thickness">玻璃厚度 (mm)</param>
        /// <returns></returns>
        public bool SetNewRecipe(string load_name, string set_name, float width, float height, float thickness)
        {
            bool is_done = true;
            m_last_error = "";

            // Order matters here. The kernel recipe is initialised first, then lighting, CAM data
            // and inspect parameters fill it, and learning runs on the result.
            m_kernel.InitialRecipe(set_name, width, height, thickness);

            // aoiLighting
            aoiLightingItem lighting = new aoiLightingItem();
            // When aoiLighting.ini cannot be loaded, the recipe keeps the lighting values set up
            // by InitialRecipe.
            if (lighting.Load(string.Format("{0}\\aoiLighting.ini", m_setting_fs.InfoPath)))
            {
                m_kernel.Recipe.LightingBack = lighting.LightingBack;
                m_kernel.Recipe.LightingFront1 = lighting.LightingFront1;
                m_kernel.Recipe.LightingFront2 = lighting.LightingFront2;
            }

            // CAMDATA
            string cam_dir_path = string.Format("{0}\\{1}", m_setting_fs.CAMRecipePath, load_name);
            bool is_cam_done = m_kernel.InitialCAMData(cam_dir_path, load_name);

            if (!is_cam_done)
            {
                // Error texts from the CAM data and from learning are appended to m_last_error in
                // that order.
                m_last_error += m_kernel.LastError;
            }

            is_done &= is_cam_done;

            // aoiInspect
            m_kernel.InitialInspectParam(string.Format("{0}\\aoiInspectParam.ini", m_setting_fs.InfoPath));

            // The non-short-circuit "&" runs LearnRecipe even when the CAM data failed. The
            // overall result is still false in that case.
            bool is_learn_done = is_done & aoiLearn.LearnRecipe(m_recipe, m_kernel.ProcParam, m_kernel.Debug, m_setting_fs.DebugLearnPath);
            if (!is_learn_done)
            {
                m_last_error += "料号学习异常";
            }

            string src_path = string.Format("{0}\\{1}", m_setting_fs.CAMRecipePath, load_name);
            string dst_path = string.Format("{0}\\{1}", m_setting_fs.RecipePath, set_name);

            // The CAM folder is copied into the new recipe folder and the recipe is saved as
            // temporary whether or not loading and learning succeeded.
            FileSystem.CopyDirectory(src_path, dst_path);

            SaveRecipe(true);

            return is_learn_done;
        }

        /// <summary>
        /// 讀取 Recipe
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool LoadRecipe(string name)
        {
            // Reloads the shared m_recipe in place. On failure the recipe's own error text is kept
            // in m_last_error.
            bool is_done = m_recipe.Load(string.Format("{0}\\{1}", m_setting_fs.RecipePath, name), true);
            if (!is_done)
            {
                m_last_error = m_recipe.LastError;
            }

            return is_done;
        }

        /// <summary>
        /// 儲存 Temp Recipe
        /// </summary>
        /// <param name="is_temp"></param>
        public void SaveRecipe(bool is_temp)
        {
            // The recipe is saved under its own name in the recipe folder.
            string dst_path = string.Format("{0}\\{1}", m_setting_fs.RecipePath, m_recipe.Name);
            m_recipe.Save(dst_path, is_temp);

            string info_dir_path = string.Format("{0}\\Info", dst_path);
            // The recipe's Info subfolder is deleted and then recopied from InfoPath, so it holds
            // a snapshot of the current machine info files.
            FileSystem.DeleteDirectory(info_dir_path);
            FileSystem.CopyDirectory(m_setting_fs.InfoPath, info_dir_path);
        }

        /// <summary>
        /// 刪除所有 Temp Recipe 資訊
        /// </summary>
        public void ClearTempRecipe()
        {
            if (!Directory.Exists(m_setting_fs.RecipePath))
            {
                return;
            }

            string[] dir_ary = Directory.GetDirectories(m_setting_fs.RecipePath);
            foreach (string dir_path in dir_ary)
            {
                // Only recipe folders holding a Temp.ini file are deleted. Folders without it are
                // kept.
                if (File.Exists(string.Format("{0}\\Temp.ini", dir_path)))
                {
                    FileSystem.DeleteDirectory(dir_path);
                }
            }
        }

        /// <summary>
        /// 重新學習 Match Item 內容
        /// </summary>
        /// <returns></returns>
        public void LearnMatchItem()
        {
            aoiLearn.LearnMatchItem(m_recipe, m_kernel.ProcParam);
        }

        /// <summary>
        /// 重新學習 Strip 行程內容
        /// </summary>
        /// <returns></returns>
        public void LearnStrip()
        {
            aoiLearn.LearnStrip(m_recipe, m_kernel.ProcParam);
        }

        public void ResetRecipe()
        {
            // Clears both the shared recipe and the kernel's panel state. Cloae calls this before
            // shutting down.
            m_recipe.Reset();
            m_kernel.ProcPanel.Reset();
        }

        public void SaveRecipeParam()
        {
            m_recipe.SaveInspectParam(string.Format("{0}\\{1}", m_setting_fs.RecipePath, m_recipe.Name));
        }

        private string GetProduceLastLotID(string lot_root_path)
        {
            string[] lot_ary = null;
            if (Directory.Exists(lot_root_path))
            {
                lot_ary = Directory.GetDirectories(lot_root_path);
            }
            else
            {
                lot_ary = new string[0];
            }

            string lot_id = "";
            if (lot_ary.Length != 0)
            {
                // Picks the last folder that Directory.GetDirectories returns and lowercases its
                // name. A missing or empty recipe folder gives "lot00001".
                DirectoryInfo info = new DirectoryInfo(lot_ary[lot_ary.Length - 1]);
                lot_id = info.Name.ToLower();
            }
            else
            {
                lot_id = "lot00001";
            }

            return lot_id;
        }

        private int GetProduceMaxPanelID(string lot_path)
        {
            string[] panel_ary = null;
            if (Directory.Exists(lot_path))
            {
                panel_ary = Directory.GetDirectories(lot_path);
            }
            else
            {
                panel_ary = new string[0];
            }

            int max_id = 0;
            foreach (string panel_path in panel_ary)
            {
                DirectoryInfo info = new DirectoryInfo(panel_path);

                string name = info.Name;
                // Only names of exactly "Panel" plus three digits count. "Panel012" gives 12,
                // "Panel12" is skipped for its length, and "PanelABC" fails TryParse. A missing
                // folder or no match gives 0.
                if (! name.StartsWith("Panel"))
                {
                    continue;
                }

                if (name.Length != 8)
                {
                    continue;
                }

                int temp_id = 0;
                bool is_done = int.TryParse(name.Substring(5, 3), out temp_id);

                if (is_done == true && temp_id > max_id)
                {
                    max_id = temp_id;
                }
            }

            return max_id;
        }

        /// <summary>
        /// 取得製程最後一片 已完檢結果 ID
        /// </summary>
        /// <returns></returns>
        public int GetProduceMaxPanelID()
        {
            // Builds the same lot folder path that OnInspectDone writes panels into, so the result
            // is the highest panel already dumped for the current lot.
            string lot_path = string.Format("{0}\\{1}\\{2}\\{3}",
                m_setting_fs.ResultPath, m_produce_info.Date.ToString("yyyyMMdd"), m_produce_info.RecipeName, m_produce_info.LotID);

            return GetProduceMaxPanelID(lot_path);
        }

        /// <summary>
        /// 設定下一個 Lot ID
        /// </summary>
        /// <param name="lot_id"></param>
        public void ProduceNextLot(string lot_id)
        {
            DateTime current = DateTime.Now;
            string recipe_name = m_recipe.Name;
            // The lot lives under today's date and the current recipe name, and that folder is
            // created when missing.
            string recipe_path = string.Format("{0}\\{1}\\{2}", m_setting_fs.ResultPath,
                current.ToString("yyyyMMdd"), recipe_name);
            if (!Directory.Exists(recipe_path))
            {
                FileSystem.CreateEmptyDirectory(recipe_path);
            }

            m_produce_info.Date = current;
            m_produce_info.RecipeName = recipe_name;
            // Edit mode always uses the fixed lot "Lot000". In other modes an empty lot_id reuses
            // the last existing lot, or the default when there is none.
            if (m_produce_info.Mode == aoiProduceMode.Edit)
            {
                m_produce_info.LotID = "Lot000";
            }
            else
            {
                m_produce_info.LotID = string.IsNullOrEmpty(lot_id) ? GetProduceLastLotID(recipe_path) : lot_id;
            }

            string lot_path = string.Format("{0}\\{1}", recipe_path, m_produce_info.LotID);

            if (!Directory.Exists(lot_path))
            {
                FileSystem.CreateEmptyDirectory(lot_path);
            }

            // PanelNum starts at the highest existing panel. The next increment then continues
            // after it: with Panel003 present, the next automatic panel is 4.
            m_produce_info.PanelNum = GetProduceMaxPanelID(lot_path);
            // The lot's existing log is loaded before saving, so results already recorded for this
            // lot are kept.
            m_produce_info.LoadLog();
            m_produce_info.SaveLog();

            m_kernel.PrepareInspect();
        }

        /// <summary>
        /// 設定下一個 Panel ID
        /// </summary>
        /// <param name="pnl_id"></param>
        public void ProduceNextPanel(int pnl_id)
        {
            // A positive ID is used as given. Zero or negative, including autorun's -1, adds one
            // to the current number. The log is saved either way.
            if (pnl_id > 0)
            {
                m_produce_info.PanelNum = pnl_id;
            }
            else
            {
                m_produce_info.PanelNum++;
            }
            m_produce_info.SaveLog();
        }

        public string DumpBuffer(ImageFormat img_format, double scan_start_x, double scan_start_y, int scan_trip, int scan_trip_buffer_count, double thickness)
        {
            // A timestamped folder under GrabPath keeps each dump separate, down to the
            // millisecond.
            string dir_path = string.Format("{0}\\Grab_{1}", m_setting_fs.GrabPath, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            // The kernel dumps using the current grid size, not the scan_trip arguments. Those
            // arguments are only written to GrabInfo.ini next to the images to describe the scan.
            m_kernel.DumpBuffer(dir_path, m_scan_trip_num, m_scan_trip_buffer_num, img_format);

            IniFile ini_f = new IniFile();
            SectionData info = ini_f["Info"];
            info["ScanStartX"].ValueDouble = scan_start_x;
            info["ScanStartY"].ValueDouble = scan_start_y;
            info["ScanTrip"].ValueInt32 = scan_trip;
            info["ScanTripBufferCount"].ValueInt32 = scan_trip_buffer_count;
            info["Thickness"].ValueDouble = thickness;
            ini_f.Save(string.Format("{0}\\GrabInfo.ini", dir_path));

            return dir_path;
        }

        public string DumpBuffer(ImageFormat img_format)
        {
            // Describes the dump with the reference start position and the recipe's grid and
            // thickness, the same values the parameterless RunProcedureScan uses.
            return DumpBuffer(img_format, m_reference_x, m_reference_y, m_kernel.Recipe.FrameNumX, m_kernel.Recipe.FrameNumY, m_kernel.Recipe.PanelThicknessMM);
        }

        public void ProcessBufferImage()
        {
            // The replay runs on its own thread and returns at once. Results arrive through
            // OnCaptureDone and later the kernel's InspectDone.
            Thread thread = new Thread(ThreadProcessBufferImage);
            thread.Name = string.Format("ThreadProcessBufferImage");
            thread.Priority = ThreadPriority.Normal;
            thread.Start();
        }

        public void ProcessOfflineImage(string data_path)
        {
            // The folder path goes to the thread as its start object. ThreadProcessOfflineImage
            // casts it back to a string.
            Thread thread = new Thread(ThreadProcessOfflineImage);
            thread.Name = string.Format("ThreadProcessOfflineImage");
            thread.Priority = ThreadPriority.Normal;
            thread.Start(data_path);
        }

        public void ProcessInspect(bool is_run_scan, bool is_ignore_insp, int pnl_id)
        {
            // The start time is set before parameters are reloaded, so the logged durations
            // include that reload.
            m_insp_start_time = DateTime.Now;
            UpdateProcessParam();
            // In ignore mode the panel number is not advanced, and OnInspectDone then skips
            // writing any result.
            if (is_ignore_insp == false)
            {
                ProduceNextPanel(pnl_id);
            }
            m_kernel.PrepareInspect();
            // The flag is set after PrepareInspect, so it is in place before any frame or
            // InspectDone arrives.
            m_kernel.IsIgnoreInsp = is_ignore_insp;

            WriteLog(string.Format("执行检测, 扫描: {0}, Panel_ID:{1}", is_run_scan, pnl_id));
            if (is_run_scan == true)
            {
                RunProcedureScan();
                if (!m_online)
                {
                    string data_path = string.Format("{0}\\{1}", m_setting_fs.OfflineDataPath, m_recipe.Name);
                    ProcessOfflineImage(data_path);
                }                
            }
            else
            {
                // Replaying from the kernel buffer also goes through OnCaptureDone, so the grid
                // and cursor must be reset to the recipe size first.
                SetScanTrip(m_kernel.Recipe.FrameNumX, m_kernel.Recipe.FrameNumY);
                ProcessBufferImage();
            }
        }

        public void ThreadProcessBufferImage()
        {
            // The loops are bounded by the kernel's own buffer limits, so frames beyond them are
            // never replayed. The image ID keeps the scan numbering: with 4 frames per trip, x=2,
            // y=1 gives 9.
            int x_num = Math.Min(m_scan_trip_num, m_kernel.FrameMaxXNum);
            int y_num = Math.Min(m_scan_trip_buffer_num, m_kernel.FrameMaxYNum);

            for (int x = 0; x < x_num; x++)
            {
                for (int y = 0; y < y_num; y++)
                {
                    BitmapData image_data = m_kernel.ImageBuffer[x, y];
                    OnCaptureDone(this, new mjCaptureDoneEventArgs(x * m_scan_trip_buffer_num + y, image_data.Width, image_data.Height, image_data.Stride, image_data.Scan0));
                }
            }
        }

        public void ThreadProcessOfflineImage(object data_path)
        {
            string dir_path = data_path as string;
            for (int x = 0; x < m_scan_trip_num; x++)
            {
                for (int y = 0; y < m_scan_trip_buffer_num; y++)
                {
                    MIL_ID buffer = MIL.M_NULL;

                    // File names use two-digit indices, such as Frame_X01_Y03. A .bmp is tried
                    // first, then .tif, then .jpg.
                    string file_path = string.Format("{0}\\Frame_X{1:00}_Y{2:00}.bmp", dir_path, x, y);
                    bool is_tiff = false;
                    if (!File.Exists(file_path))
                    {
                        file_path = string.Format("{0}\\Frame_X{1:00}_Y{2:00}.tif", dir_path, x, y);
                        // is_tiff becomes true only when the .bmp is missing and the .tif exists.
                        // A present .bmp, or a .jpg fallback, loads through MbufLoad instead.
                        is_tiff = File.Exists(file_path);
                    }

                    if (!File.Exists(file_path))
                    {
                        file_path = string.Format("{0}\\Frame_X{1:00}_Y{2:00}.jpg", dir_path, x, y);
                    }

                    if (File.Exists(file_path))
                    {
                        if (is_tiff == true)
                        {
                            // TIFF files go through a Bitmap and are converted into an 8-bit MIL
                            // buffer. The Bitmap is disposed once converted.
                            using (Bitmap bmp = aoiProcess.LoadImage(file_path))
                            {
                                buffer = MilBuffer.AllocImage8FromeBitmap(bmp);
                            }
                        }
                        else
                        {
                            buffer = MilBuffer.AllocImage8(m_kernel.FrameSize);
                            MIL.MbufLoad(file_path, buffer);
                        }
                    }
                    else
                    {
                        // A missing frame still gets a frame-sized buffer, so every grid cell is
                        // delivered and the cursor reaches the end of the scan.
                        buffer = MilBuffer.AllocImage8(m_kernel.FrameSize);
                    }

                    MilImageData image_data = new MilImageData(buffer);
                    OnCaptureDone(this, new mjCaptureDoneEventArgs(x * m_scan_trip_buffer_num + y, image_data.Size.Width, image_data.Size.Height, image_data.Stride, image_data.Scan0));
                    // The buffer is freed right after OnCaptureDone returns, so the pointer handed
                    // to AddFrame and CaptureDone handlers is valid only during that call.
                    MIL.MbufFree(buffer);
                }
            }
        }

        #endregion
    }
}
