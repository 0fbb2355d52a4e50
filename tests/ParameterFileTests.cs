/*
 * Tests that the kernel's parameter, lighting, usage and lot log classes save and load their files
 * intact. Scramble gives each public int, double and bool field its own value, so a field lost or
 * swapped on a round trip fails AssertSameFields, which compares every public field by value. Each
 * test works inside a TestFolder that is disposed at the end. Lot log files are found through
 * LogFile, which rebuilds the path from the log's date, recipe and lot.
 */
using System;
using System.IO;
using System.Reflection;
using mjUtility.IniF;
using Xunit;

namespace AOIKernel.Tests
{
    /// <summary>
    /// Jobs 16-18: parameter, lighting, usage and lot log files through the kernel's own classes.
    /// </summary>
    public class ParameterFileTests
    {
        /// <summary>
        /// Gives every public int, double and bool field a value unlike its default and unlike the
        /// other fields.
        /// </summary>
        private static void Scramble(object obj)
        {
            // n goes up before each field, so fields in the order int, double, bool get 1002, 3.1
            // and the opposite of the bool's current value; strings, enums and other types are
            // left as they are.
            int n = 1;
            foreach (FieldInfo f in obj.GetType().GetFields())
            {
                n++;
                if (f.FieldType == typeof(int)) f.SetValue(obj, 1000 + n);
                else if (f.FieldType == typeof(double)) f.SetValue(obj, n + 0.1);
                else if (f.FieldType == typeof(bool)) f.SetValue(obj, !(bool)f.GetValue(obj));
            }
        }

        private static void AssertSameFields(object expected, object actual, params string[] except)
        {
            foreach (FieldInfo f in expected.GetType().GetFields())
            {
                // Array.IndexOf gives -1 for a name not in except, so only the listed fields are
                // skipped.
                if (Array.IndexOf(except, f.Name) < 0)
                {
                    // Equals on the boxed values compares them by value, and the field name
                    // becomes the failure message, so the broken field is named.
                    Assert.True(Equals(f.GetValue(expected), f.GetValue(actual)), f.Name);
                }
            }
        }

        [Fact]
        public void ProcessAndInspectParamsRoundTrip()
        {
            using (var dir = new TestFolder())
            {
                var proc = new aoiProcessParam();
                Scramble(proc);
                Assert.True(proc.Save(dir.File("Info\\aoiProcessParam.ini")));
                var proc2 = new aoiProcessParam();
                Assert.True(proc2.Load(dir.File("Info\\aoiProcessParam.ini")));
                AssertSameFields(proc, proc2);
                // Booleans are written as the words True or False, while
                // InspectParamReadsOldEdgeLayout checks that 1 is also read as true.
                Assert.Contains("IsMergeDefect=False", File.ReadAllText(dir.File("Info\\aoiProcessParam.ini")));

                var insp = new aoiInspectParam();
                Scramble(insp);
                Assert.True(insp.Save(dir.File("aoiInspectParam.ini")));
                var insp2 = new aoiInspectParam();
                Assert.True(insp2.Load(dir.File("aoiInspectParam.ini")));
                AssertSameFields(insp, insp2);

                // CopyFrom leaves the Panel section's thresholds alone.
                var copy = new aoiInspectParam();
                copy.CopyFrom(insp);
                // CopyFrom copies the rest but keeps the receiver's Panel thresholds, so copy
                // still has a fresh object's 10 and 100 rather than insp's scrambled values.
                AssertSameFields(insp, copy, "PieceDefectThd", "PieceTotalDefectThd");
                Assert.Equal(10, copy.PieceDefectThd);
                Assert.Equal(100, copy.PieceTotalDefectThd);
            }
        }

        /// <summary>
        /// The old edge layout (one set of keys for all edge types), written by hand with comments,
        /// other letter cases, spaces and 1/0 booleans; keys it lacks read as 0/false.
        /// </summary>
        [Fact]
        public void InspectParamReadsOldEdgeLayout()
        {
            using (var dir = new TestFolder())
            {
                // The text mixes letter case in section and key names, puts spaces around a key
                // and uses 1 for true, so matching has to ignore case and trim.
                File.WriteAllText(dir.File("old.ini"),
                    "; old layout\r\n[edge]\r\nEdgeIsAutoIntensityThd = 0\r\n edgeconvexdiffdistabsthd= 11.5\r\n" +
                    "EdgeConcaveDiffDistAbsThd=7\r\nEdgeIsPadAutoOffset=1\r\n[SHORT]\r\nShortBaseDown=42\r\n");
                var p = new aoiInspectParam();
                // Starting from false shows that the 1 in the file was read as true.
                p.EdgePadIsPadAutoOffset = false;
                Assert.True(p.Load(dir.File("old.ini")));

                // The single old key has to apply to every edge type, not just one of them.
                foreach (aoiEdgeType t in Enum.GetValues(typeof(aoiEdgeType)))
                {
                    Assert.Equal(11.5, p.GetEdgeConvexDiffDistAbsThd(t));
                    Assert.Equal(7, p.GetEdgeConcaveDiffDistAbsThd(t));
                    Assert.Equal(0, p.GetEdgeDiffAreaThd(t));
                }
                Assert.False(p.EdgeIsAutoIntensityThd);
                Assert.True(p.EdgePadIsPadAutoOffset);
                Assert.Equal(42, p.ShortBaseDown);
                Assert.Equal(0, p.EdgeIntensityThd);
                Assert.False(p.LineWidthIsAutoIntensityThd);
                Assert.Equal(0, p.PieceAlarmDefectThd);
            }
        }

        /// <summary>
        /// A missing file: the parameter and lighting loads fail and keep their values; the usage
        /// info has no such check and reads mode 0.
        /// </summary>
        [Fact]
        public void MissingFilesKeepDefaults()
        {
            using (var dir = new TestFolder())
            {
                // The none subfolder is never created, so no file exists at this path.
                string missing = dir.File("none\\x.ini");
                var insp = new aoiInspectParam();
                Assert.False(insp.Load(missing));
                // A fresh object gives the defaults that the failed load must leave in place.
                AssertSameFields(new aoiInspectParam(), insp);
                var proc = new aoiProcessParam();
                Assert.False(proc.Load(missing));
                AssertSameFields(new aoiProcessParam(), proc);
                var light = new aoiLightingItem { Name = "A", LightingBack = 5 };
                Assert.False(light.Load(missing));
                Assert.Equal("A", light.Name);
                Assert.Equal(5, light.LightingBack);
                var used = new aoiUsedInfo { ProduceMode = aoiProduceMode.Edit };
                // The return value is ignored because this class does not report a missing file.
                used.Load(missing);
                Assert.Equal(aoiProduceMode.Auto, used.ProduceMode);
            }
        }

        [Fact]
        public void LightingAndUsedInfoRoundTrip()
        {
            using (var dir = new TestFolder())
            {
                var light = new aoiLightingItem { Name = "Bright", LightingBack = 120, LightingFront1 = 35, LightingFront2 = 255 };
                // Save takes a folder and writes a file named after Name inside it, so the file is
                // reloaded as Lighting\Bright.ini.
                Assert.True(light.Save(dir.File("Lighting")));
                var light2 = new aoiLightingItem();
                Assert.True(light2.Load(dir.File("Lighting\\Bright.ini")));
                AssertSameFields(light, light2);

                string file = dir.File("Info\\aoiUsedInfo.ini");
                var used = new aoiUsedInfo();
                used.Load(file);
                used.ProduceMode = aoiProduceMode.Edit;
                // Save has no path argument and writes back to the file given to the earlier Load,
                // so Load has to come first.
                used.Save();
                var used2 = new aoiUsedInfo();
                used2.Load(file);
                Assert.Equal(aoiProduceMode.Edit, used2.ProduceMode);
            }
        }

        private static string LogFile(TestFolder dir, aoiProduceInfo info)
        {
            return dir.File(string.Format("{0:yyyyMMdd}\\{1}_{2}.ini", info.Date, info.RecipeName, info.LotID));
        }

        [Fact]
        public void LotLogKeepsPanelsCountsAndTimes()
        {
            using (var dir = new TestFolder())
            {
                var start = new DateTime(2024, 3, 5, 8, 30, 0);
                var info = new aoiProduceInfo(dir.Path) { Date = start, RecipeName = "R1", LotID = "lot00001", PanelNum = 3 };
                info.SetPanelResult(1, aoiProcessPanelResult.OK);
                info.SetPanelResult(2, aoiProcessPanelResult.OK);
                info.SetPanelResult(3, aoiProcessPanelResult.OK);
                // Setting panel 2 again replaces its OK, so of the 3 panels, 2 are OK and 1 is NG.
                info.SetPanelResult(2, aoiProcessPanelResult.NG);
                info.SaveLog();

                var ini = new IniFile();
                Assert.True(ini.Load(LogFile(dir, info)));
                SectionData sec = ini["Info"];
                Assert.Equal(3, sec["PanelNum"].ValueInt32);
                Assert.Equal(2, sec["PanelOkNum"].ValueInt32);
                Assert.Equal(1, sec["PanelNgNum"].ValueInt32);
                Assert.Equal(start, sec["StartTime"].ValueDateTime);
                // FinalTime is stamped with the current time when the log is saved, so only a
                // window around now is checked.
                Assert.InRange(sec["FinalTime"].ValueDateTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));

                // PanelNum is not given here, because LoadLog finds the same file from the date,
                // recipe and lot alone.
                var again = new aoiProduceInfo(dir.Path) { Date = start, RecipeName = "R1", LotID = "lot00001" };
                again.LoadLog();
                Assert.Equal(info.PanelReulstMap, again.PanelReulstMap);
            }
        }

        [Fact]
        public void LaterSaveMovesFinalTimeAndKeepsStartTime()
        {
            using (var dir = new TestFolder())
            {
                var info = new aoiProduceInfo(dir.Path) { Date = new DateTime(2020, 1, 2), RecipeName = "R1", LotID = "L2" };
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile(dir, info)));
                // The line starting with a semicolon is a comment and must not be read as a panel,
                // and 7=1 marks panel 7 as NG.
                File.WriteAllText(LogFile(dir, info), "[Info]\r\nStartTime=2020/01/02 03:04:05\r\nFinalTime=2020/01/02 04:00:00\r\n[Result]\r\n; 8=0 taken out\r\n7=1\r\n");
                info.LoadLog();
                // Assert.Single fails if the commented line was taken as a second panel.
                Assert.Equal(aoiProcessPanelResult.NG, Assert.Single(info.PanelReulstMap).Value);
                info.SaveLog();

                var ini = new IniFile();
                Assert.True(ini.Load(LogFile(dir, info)));
                // StartTime keeps the file's value rather than taking Date, which is midnight.
                Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), ini["Info"]["StartTime"].ValueDateTime);
                Assert.InRange(ini["Info"]["FinalTime"].ValueDateTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
                // The NG count comes from the result map that LoadLog read.
                Assert.Equal(1, ini["Info"]["PanelNgNum"].ValueInt32);
            }
        }
    }
}
