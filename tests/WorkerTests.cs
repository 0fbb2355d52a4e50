/*
 * Runs the worker's machine jobs on WorkerRig's simulated devices: initialization and close,
 * homing, parking, scanning, automatic load and unload, the autorun cycle and the safety inputs.
 * Each test opens its own rig and starts a procedure through Run or a direct call. It then checks
 * axis positions, output pins, messages, events and files. Procedures and input handlers run on
 * other threads, so the tests poll with Until or wait on events, and the handlers that collect
 * data lock or use Interlocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AOIKernel;
using mjAutomationTools;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Jobs 1-7 through aoiWorker on the device stand-ins (WorkerRig).
    /// </summary>
    public class WorkerTests
    {
        [Fact]
        public void InitialReadsTheFilesBuildsTheMachineAndCloaeStopsIt()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                // The test expects a stored ProduceMode of 1 to load as Manual.
                rig.Write("Info/aoiUsedInfo.ini", "[Used]\nProduceMode=1\n");
                // This file is expected to reach the kernel's process parameters through Initial,
                // checked as 123 below.
                rig.Write("Info/aoiProcessParam.ini", "[LearnStrip]\nPanelSearchRange=123\n");
                aoiWorker w = rig.Open();

                Assert.Equal(rig.Folder.File("Result"), w.SettingFS.ResultPath);
                Assert.Equal(aoiProduceMode.Manual, w.UsedInfo.ProduceMode);
                Assert.Equal(123, w.Kernel.ProcParam.PanelSearchRange);
                Assert.Equal(new[] { "AxisX", "AxisY", "AxisZ" }, new[] { w.AxisX.Name, w.AxisY.Name, w.AxisZ.Name });
                Assert.NotNull(w.Camera);
                Assert.NotNull(w.LightFront2);
                Assert.Equal("LoadDone", w.SensorLoadDone.Name);
                // Inputs 10 and 12 default to 1 in the machine file, and the worker reports that
                // the load and unload sides are safe.
                Assert.True(w.IsLULSafity);
                Assert.Equal(5.0, w.ReferenceY);

                // Changed before Cloae; the file read back afterwards holds Edit, so closing saved
                // the used info.
                w.UsedInfo.ProduceMode = aoiProduceMode.Edit;
                w.Cloae();
                // After Cloae a park request ends in an error, and the worker stays Ready.
                w.RunProcedurePark();
                Assert.True(w.IsError);
                Assert.Equal(mjMotionExecuteState.Ready, w.State);

                aoiUsedInfo saved = new aoiUsedInfo();
                saved.Load(rig.Folder.File("Info\\aoiUsedInfo.ini"));
                Assert.Equal(aoiProduceMode.Edit, saved.ProduceMode);
                // The day's log is AOI_yyyyMMdd.log under the folder's Log path.
                string log = File.ReadAllText(Path.Combine(rig.Folder.Path, "Log", "AOI_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                Assert.Contains("System initial", log);
                Assert.Contains("System close", log);
            }
        }

        [Fact]
        public void InitialFailsOnAMissingFileAndOnTheOnlineKernelAndStartsAgain()
        {
            using (WorkerRig rig = new WorkerRig(kernel_online: "1"))
            {
                Assert.False(rig.Worker.Initial(Path.Combine(rig.Folder.Path, "none.ini")));
                Assert.Equal("lose setup file!!", rig.Worker.LastError);
                Assert.False(rig.Worker.Initial(rig.SettingFile));
                Assert.Equal("MIL license error!", rig.Worker.LastError);

                // Only setting.ini is rewritten; machine.ini's own Online=1 is untouched. The same
                // worker then initializes on the next try.
                rig.Write("setting.ini", File.ReadAllText(rig.SettingFile).Replace("Online=1", "Online=0"));
                rig.Open();
            }
        }

        [Fact]
        public void HomeResetsOutputsHomesAndParks()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                aoiWorker w = rig.Open();
                List<string> messages = new List<string>();
                w.ProcedureMessage += (s, e) => messages.Add(e.Message);
                // Set before homing; output 9 is expected off afterwards.
                w.LULError.Active = true;

                rig.Run(w.RunProcedureHome);

                Assert.False(w.IsError, w.LastError);
                Assert.False(rig.Out(9));
                Assert.True(rig.Out(1));
                Assert.False(rig.Out(0));
                // Home ends at the AutoPark positions, 3, 4 and 1 mm.
                Assert.Equal(new[] { 3.0, 4.0, 1.0 }, new[] { w.AxisX.PositionMM, w.AxisY.PositionMM, w.AxisZ.PositionMM });
                Assert.Equal("初始化完成", messages[messages.Count - 1]);
            }
        }

        [Fact]
        public void HomeEndsInErrorWhenAnAxisDoesNotArrive()
        {
            // A Z low speed of 0.001 keeps Z from arriving in time. X still at 0 shows the
            // procedure stopped before X parked.
            using (WorkerRig rig = new WorkerRig(z_low_speed: "0.001"))
            {
                aoiWorker w = rig.Open();

                rig.Run(w.RunProcedureHome);

                Assert.True(w.IsError);
                Assert.Equal("Axis: AxisZ 移动逾时!", w.LastError);
                Assert.Equal(0, w.AxisX.PositionMM);
            }
        }

        [Fact]
        public void ParkGoesToTheParkPositionOfTheProductionModeAndReleasesVacuum()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                aoiWorker w = rig.Open();
                rig.Run(w.RunProcedurePark);
                Assert.Equal(new[] { 3.0, 4.0, 1.0 }, new[] { w.AxisX.PositionMM, w.AxisY.PositionMM, w.AxisZ.PositionMM });

                // Manual mode picks ParkX/Y/Z (1, 2, 0.5 mm) instead of the AutoPark values;
                // output 5 is expected off.
                w.ProduceInfo.Mode = aoiProduceMode.Manual;
                rig.Run(w.RunProcedurePark);

                Assert.False(w.IsError, w.LastError);
                Assert.Equal(new[] { 1.0, 2.0, 0.5 }, new[] { w.AxisX.PositionMM, w.AxisY.PositionMM, w.AxisZ.PositionMM });
                Assert.False(rig.Out(5));
                Assert.True(rig.Out(1));
            }
        }

        [Fact]
        public void ScanDeliversEveryFrameOfThePanelImageAtItsIndex()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                aoiWorker w = rig.Open();
                rig.SetRecipe();
                Dictionary<int, byte[]> frames = new Dictionary<int, byte[]>();
                w.CaptureDone += (s, e) =>
                {
                    // Each row is copied from ImagePtr past the pitch padding, so data holds
                    // ImageWidth x ImageHeight packed bytes. Frames are keyed XID * 10 + YID, so
                    // strip 1, frame 2 gives key 12.
                    byte[] data = new byte[e.ImageWidth * e.ImageHeight];
                    for (int r = 0; r < e.ImageHeight; r++)
                    {
                        Marshal.Copy(IntPtr.Add(e.ImagePtr, r * e.ImagePitch), data, r * e.ImageWidth, e.ImageWidth);
                    }
                    lock (frames) frames[e.ImageXID * 10 + e.ImageYID] = data;
                };

                rig.Run(w.RunProcedureScan);
                // Besides the Ready state, the test waits for the second strip's NowTripScanDone
                // flag before counting frames.
                WorkerRig.Until(() => w.NowTripScanDone[1], "last pass");

                Assert.False(w.IsError, w.LastError);
                Assert.Equal(6, frames.Count);
                foreach (KeyValuePair<int, byte[]> f in frames)
                {
                    for (int i = 0; i < 32; i++)
                    {
                        // Key 12 and byte i = 9 give x = 1 * 8 + 9 % 8 = 9 and y = 2 * 4 + 9 / 8 =
                        // 9, so the byte must equal Pixel(9, 9). The loop covers the 32 bytes of
                        // one 8 x 4 frame.
                        Assert.Equal(WorkerRig.Pixel(f.Key / 10 * 8 + i % 8, f.Key % 10 * 4 + i / 8), f.Value[i]);
                    }
                }
                // After an ordinary scan outputs 4 to 6 are off and X rests at the AutoPark 3 mm.
                Assert.False(rig.Out(4) || rig.Out(5) || rig.Out(6));
                Assert.Equal(3.0, w.AxisX.PositionMM);

                // With IsTestGrab and explicit arguments, the scan instead leaves outputs 4, 5 and
                // 6 on.
                w.IsTestGrab = true;
                rig.Run(() => w.RunProcedureScan(10, 5, new[] { 0.0 }, 2, 1));
                Assert.False(w.IsError, w.LastError);
                Assert.True(rig.Out(4) && rig.Out(5) && rig.Out(6));
            }
        }

        [Fact]
        public void AutoLoadClampsAndAutoUnloadHandsOver()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                aoiWorker w = rig.Open();

                // A finished load leaves outputs 4 to 6 on and output 12 off.
                rig.Run(() => w.AddToRun(new aoiProcedureAutoLoad(w)));
                Assert.False(w.IsError, w.LastError);
                Assert.True(rig.Out(4) && rig.Out(5) && rig.Out(6));
                Assert.False(rig.Out(12));

                // The unload leaves output 13 off and the autorun step at Unload.
                rig.Run(() => w.AddToRun(new aoiProcedureAutoUnload(w)));
                Assert.False(w.IsError, w.LastError);
                Assert.False(rig.Out(13));
                Assert.Equal(aoiAutorunStep.Unload, w.AutorunStep);
            }
        }

        [Fact]
        public void AutoLoadStopsWhenAskedAndTimesOutWithoutTheBoard()
        {
            // Without follow, the load done input never turns on by itself.
            using (WorkerRig rig = new WorkerRig(lul_follow: false))
            {
                aoiWorker w = rig.Open();
                w.IsStopAutorun = true;
                w.IsAutorunPause = true;
                // With a stop requested, the load returns without error and sets
                // IsAutorunEnableLeave.
                rig.Run(() => w.AddToRun(new aoiProcedureAutoLoad(w)));
                Assert.False(w.IsError, w.LastError);
                Assert.True(w.IsAutorunEnableLeave);

                w.IsStopAutorun = false;
                // Without the stop the load waits for the board and fails with the expected
                // timeout message, leaving outputs 12 and 4 off.
                rig.Run(() => w.AddToRun(new aoiProcedureAutoLoad(w)));
                Assert.True(w.IsError);
                Assert.Equal("等候入料逾时!", w.LastError);
                Assert.False(rig.Out(12) || rig.Out(4));
            }
        }

        [Fact]
        public void AutorunCyclesParkLoadScanUnloadAndStopsWhenAsked()
        {
            using (WorkerRig rig = new WorkerRig(lul_follow: false))
            {
                aoiWorker w = rig.Open();
                rig.SetRecipe();
                // Load done is set by hand, because without follow nothing else turns it on.
                w.SensorLoadDone.SetActive(true);
                int frames = 0;
                List<aoiAutorunStep> steps = new List<aoiAutorunStep>();
                ManualResetEvent finished = new ManualResetEvent(false);
                w.CaptureDone += (s, e) => Interlocked.Increment(ref frames);
                w.AutorunUpdate += (s, e) => steps.Add(w.AutorunStep);
                w.AutorunFinish += (s, e) => finished.Set();

                // The 7 becomes the produced panel number, checked at the end.
                w.RunProcedureAutorun(7);
                // Output 13 on marks the unload request, and setting the unload done input then
                // completes it.
                WorkerRig.Until(() => rig.Out(13), "unload request");
                // A stop asked for during the unload ends the run as soon as the unload is done.
                w.IsStopAutorun = true;
                w.SensorUnloadDone.SetActive(true);

                Assert.True(finished.WaitOne(10000));
                Assert.Equal("出料完成", w.AutorunMessage);
                WorkerRig.Until(() => frames == 6, "six frames");
                // The steps recorded by AutorunUpdate over the whole cycle, in order.
                Assert.Equal(new[] { aoiAutorunStep.Idle, aoiAutorunStep.WaitingScan, aoiAutorunStep.Scan, aoiAutorunStep.Idle }, steps.ToArray());
                Assert.Equal(7, w.ProduceInfo.PanelNum);
                Assert.Equal(mjMotionExecuteState.Ready, w.State);
            }
        }

        [Fact]
        public void SafetyInputsDriveTheEmergencyOutputStartAndTheDoorAlarm()
        {
            using (WorkerRig rig = new WorkerRig())
            {
                aoiWorker w = rig.Open();
                int starts = 0;
                w.BTNStartPressed += (s, e) => starts++;
                // Sets input pin i directly, as a physical switch would.
                Action<int, bool> press = (i, on) => w.VirtualIOControlDevice.InputPins[i].SetActive(on);
                // LUL EMG (input 7) is polled after inputs 0-6, so its output marks their handlers done.
                Action sync = () =>
                {
                    press(7, true);
                    WorkerRig.Until(() => rig.Out(7), "LUL EMG on");
                    press(7, false);
                    WorkerRig.Until(() => !rig.Out(7), "LUL EMG off");
                };

                // Input 0 turns output 7 on, and releasing it turns output 7 off.
                press(0, true);
                WorkerRig.Until(() => rig.Out(7), "EMG on");
                press(0, false);
                WorkerRig.Until(() => !rig.Out(7), "EMG off");

                // With input 1 alone no start is counted; once input 2 is also on, one start event
                // fires.
                press(1, true);
                sync();
                Assert.Equal(0, starts);
                press(2, true);
                sync();
                Assert.Equal(1, starts);

                // Input 4 pauses autorun with the door message.
                press(4, true);
                WorkerRig.Until(() => w.IsAutorunPause, "door pause");
                Assert.Equal("门检异常", w.AutorunMessage);
                // Inputs 3 and 5 while the door input is still on leave the pause in place.
                press(3, true);
                press(5, true);
                sync();
                Assert.True(w.IsAutorunPause);
                // All three are released before input 3 is pressed again; that press clears the
                // pause and sets the continue message.
                press(3, false);
                press(5, false);
                press(4, false);
                sync();
                press(3, true);
                WorkerRig.Until(() => !w.IsAutorunPause, "reset");
                Assert.Equal("消除警报, 继续运行", w.AutorunMessage);
            }
        }
    }
}
