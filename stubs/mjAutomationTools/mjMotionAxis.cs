// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjMotionAxis
    {
        public void HomeMove() { }
        public bool IsMotionDone { get; protected set; }
        public string Name { get; protected set; }
        public void Reset() { }
        public void ResetPosition() { }
        public void ServoOn(bool on) { }
        public void SetMoveSpeed(string speed_name) { }
        public void T_HomeBackMove() { }
        public void T_HomePreMove() { }
        public void T_MoveAbsoluteMM(double pos_mm) { }
    }

    public class mjScanAxis : mjMotionAxis
    {
        public void ScanMove() { }
        public void SetScanLengthMM(double len_mm) { }
        public void SetTriggerPositionMM(double pos_mm) { }
        public void StandbyMove() { }
        public void StartTrigger() { }
        public void StopTrigger() { }
    }

}
