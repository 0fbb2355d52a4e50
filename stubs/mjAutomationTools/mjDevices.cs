// Replacement written for this project (compile skeleton; filled in by the replacement work).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using mjUtility.IniF;
using Matrox.MatroxImagingLibrary;

namespace mjAutomationTools
{
    public class mjLightingChannel
    {
    }

    public class mjAlarmLamp
    {
        public mjAlarmLamp() { }
        public mjOutputPin BuzzerPin { get; set; }
        public mjOutputPin GreenLightPin { get; set; }
        public mjOutputPin RedLightPin { get; set; }
        public void SetLightGreen() { }
        public void SetLightRed() { }
        public void SetLightYellow() { }
        public mjOutputPin YellowLightPin { get; set; }
    }

    public class mjCylinder
    {
        public mjCylinder() { }
        public mjOutputPin ActivePin { get; set; }
        public mjInputPin ActiveSensor { get; set; }
        public bool IsActive { get; protected set; }
        public bool IsNormal { get; protected set; }
        public void MoveActive() { }
        public void MoveNormal() { }
        public mjOutputPin NormalPin { get; set; }
        public mjInputPin NormalSensor { get; set; }
    }

    public class mjVacuumTable
    {
        public mjVacuumTable() { }
        public mjOutputPin BlowerPin { get; set; }
        public void ReleaseVacuum() { }
        public List<mjOutputPin> VacuumLevelPins { get; protected set; }
        public mjInputPin VacuumSensor { get; set; }
        public mjOutputPin VacuumSwitchPin { get; set; }
        public void Vacuumize() { }
    }

}
