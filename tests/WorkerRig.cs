/*
 * Builds a worker on files written into a fresh test folder: a settings file that points every
 * data path into the folder, a machine file with three axes, a simulated camera, virtual I/O pins,
 * and the panel image the camera reads. Constructor arguments vary whether the load and unload
 * done inputs follow other pins, the Z axis low speed and the kernel's Online flag. Open
 * initializes the worker and marks it open, so Dispose closes it before deleting the folder. Run
 * and Until let tests wait on procedures and I/O that run on other threads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using AOIKernel;
using mjAutomationTools;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// A worker on a settings file and a machine file written into a test folder: frames of 8x4 px
    /// at 0.1 mm, simulated time 50 times faster than real time, and a panel image of value
    /// Pixel(x, y) whose pixel (0,0) sits at ReferenceX/Y.
    /// </summary>
    internal sealed class WorkerRig : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Write can already use the folder
        /// there.
        /// </summary>
        internal readonly TestFolder Folder = new TestFolder();
        internal readonly aoiWorker Worker = new aoiWorker();
        /// <summary>
        /// Set only after Initial succeeds in Open, so Dispose calls Cloae only on a worker that
        /// was initialized.
        /// </summary>
        private bool m_is_open;

        internal WorkerRig(bool lul_follow = true, string z_low_speed = "5", string kernel_online = "0")
        {
            // Frame limits of 2 x 3 equal the frame counts SetRecipe gives; ThreadNum=1 keeps one
            // processing thread.
            Write("setting.ini", string.Join("\n", "[Info]", "MachineInfo=machine.ini",
                "[Kernel]", "Online=" + kernel_online, "ThreadNum=1", "FrameSize=8,4", "ResolutionXMM=0.1", "ResolutionYMM=0.1",
                "FrameMaxXNum=2", "FrameMaxYNum=3", "[FS]", "InfoPath=" + Folder.File("Info"), "LogPath=" + Folder.File("Log"),
                "RecipePath=" + Folder.File("Recipe"), "ResultPath=" + Folder.File("Result"), "OfflineDataPath=" + Folder.File("Offline")));
            // With lul_follow, inputs 11 and 13 follow pins 12 and 13, so the done sensors come on
            // by themselves after their 300 ms delay. Without it a test must set them, as the
            // autorun test does.
            string follow = lul_follow ? "Input11.Follow=12\nInput13.Follow=13\n" : "";
            // The Z low speed is the value a test lowers to make the Z move time out. The Park and
            // AutoPark triples are the end positions the park tests expect, and the Camera0
            // SimOrigin matches ReferenceX/Y.
            Write("machine.ini", "[Machine]\nOnline=1\nSimTimeScale=0.02\n[MotionDefine]\nParkX=1\nParkY=2\nParkZ=0.5\n" +
                "AutoParkX=3\nAutoParkY=4\nAutoParkZ=1\nReferenceX=10\nReferenceY=5\nReferenceZ=3\nAutoLoadTimeoutMS=3000\n" +
                "AutoUnloadTimeoutMS=3000\n[Axis0]\nName=AxisX\nLowSpeed=20\nAutorunSpeed=100\nHomeBackMM=2\n" +
                "[Axis1]\nName=AxisY\nLowSpeed=20\nAutorunSpeed=100\nScanSpeed=10\nHomeBackMM=2\nStandbyOffsetMM=1\nOverrunMM=0.5\n" +
                "[Axis2]\nName=AxisZ\nLowSpeed=" + z_low_speed + "\nAutorunSpeed=50\nHomeBackMM=1\n" +
                "[Camera0]\nWidth=8\nFrameHeight=4\nPixelSizeXMM=0.1\nLinePitchMM=0.1\nSimImage=panel.png\nSimOriginXMM=10\nSimOriginYMM=5\n" +
                "[VirtualIO]\nInput8.Follow=4\nInput8.DelayMS=100\nInput9.Follow=6\nInput9.DelayMS=100\nInput10=LoadSafety\n" +
                "Input10.Default=1\nInput11=LoadDone\nInput11.DelayMS=300\nInput12=UnloadSafety\nInput12.Default=1\n" +
                "Input13=UnloadDone\nInput13.DelayMS=300\n" + follow);
            // 20 x 14 px covers the 2 x 3 frames of 8 x 4 px (16 x 12 px) that SetRecipe's strips
            // scan.
            using (Bitmap bmp = new Bitmap(20, 14, PixelFormat.Format24bppRgb))
            using (FileStream stream = new FileStream(Path.Combine(Folder.Path, "panel.png"), FileMode.Create))
            {
                for (int y = 0; y < bmp.Height; y++)
                {
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        // Each pixel's gray level comes from Pixel, so a test can compute the
                        // expected byte of any frame pixel from its position.
                        bmp.SetPixel(x, y, Color.FromArgb(Pixel(x, y), Pixel(x, y), Pixel(x, y)));
                    }
                }
                bmp.Save(stream, ImageFormat.Png);
            }
        }

        internal string SettingFile
        {
            get { return Path.Combine(Folder.Path, "setting.ini"); }
        }

        internal static int Pixel(int x, int y)
        {
            // The modulo keeps values below 256, so they fit a byte and vary along both axes; for
            // example Pixel(2, 1) = (14 + 13) % 251 = 27.
            return (x * 7 + y * 13) % 251;
        }

        internal void Write(string name, string text)
        {
            string path = Path.Combine(Folder.Path, name);
            // Parent folders are created first, so names such as Info/aoiLighting.ini can be
            // written before the worker exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        internal aoiWorker Open()
        {
            Assert.True(Worker.Initial(SettingFile), Worker.LastError);
            m_is_open = true;
            return Worker;
        }

        /// <summary>
        /// Two strips 0.8 mm (8 px) apart of three frames each.
        /// </summary>
        internal void SetRecipe()
        {
            Worker.Recipe.FrameNumX = 2;
            Worker.Recipe.FrameNumY = 3;
            Worker.Recipe.PanelThicknessMM = 1;
            for (int i = 0; i < 2; i++)
            {
                // Strip i sits at i * 0.8 mm, one 8 px camera width at 0.1 mm, so strip 1 starts
                // where strip 0 ends.
                Worker.Recipe.StripList.Add(new aoiStripData { XID = i, PositionXMM = i * 0.8f });
            }
        }

        internal bool Out(int i)
        {
            return Worker.VirtualIOControlDevice.OutputPins[i].Active;
        }

        /// <summary>
        /// Runs what the action queues and waits until the executor is Ready again.
        /// </summary>
        internal void Run(Action queue)
        {
            queue();
            // The worker must already be Busy when the action returns; otherwise this assertion
            // fails instead of waiting.
            Assert.Equal(mjMotionExecuteState.Busy, Worker.State);
            Until(() => Worker.State == mjMotionExecuteState.Ready, "procedure end");
        }

        internal static void Until(Func<bool> condition, string what, double seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 2 ms for up to the given seconds, then checks the condition once more,
            // so a timeout fails with the name of what was awaited.
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(2);
            }
            Assert.True(condition(), "timed out waiting for " + what);
        }

        public void Dispose()
        {
            if (m_is_open)
            {
                Worker.Cloae();
            }
            Folder.Dispose();
        }
    }
}
