// Replacement of the maker's mjAutomationTools devices, written for this project: stand-ins for the
// lighting channels, the alarm lamp, the cylinders and the vacuum table, driven through IO pins.
using System.Collections.Generic;

namespace mjAutomationTools
{
    /// <summary>
    /// A lighting channel stand-in; the project only keeps the three channels.
    /// </summary>
    public class mjLightingChannel
    {
    }

    /// <summary>
    /// The alarm lamp stand-in: one colour on and the others off; the buzzer sounds with red.
    /// Pins left null are skipped.
    /// </summary>
    public class mjAlarmLamp
    {
        public mjOutputPin YellowLightPin { get; set; }
        public mjOutputPin GreenLightPin { get; set; }
        public mjOutputPin RedLightPin { get; set; }
        public mjOutputPin BuzzerPin { get; set; }

        public void SetLightRed()
        {
            SetLight(false, false, true);
        }

        public void SetLightYellow()
        {
            SetLight(true, false, false);
        }

        public void SetLightGreen()
        {
            SetLight(false, true, false);
        }

        private void SetLight(bool yellow, bool green, bool red)
        {
            Set(YellowLightPin, yellow);
            Set(GreenLightPin, green);
            Set(RedLightPin, red);
            Set(BuzzerPin, red);
        }

        internal static void Set(mjOutputPin pin, bool active)
        {
            if (pin != null)
            {
                pin.Active = active;
            }
        }
    }

    /// <summary>
    /// A cylinder stand-in. Without a normal pin it is single-acting: releasing the active pin returns
    /// it. Its positions come from its sensors, or, where a sensor is missing, from the other sensor
    /// or from the active pin.
    /// </summary>
    public class mjCylinder
    {
        public mjOutputPin ActivePin { get; set; }
        public mjOutputPin NormalPin { get; set; }
        public mjInputPin ActiveSensor { get; set; }
        public mjInputPin NormalSensor { get; set; }

        public bool IsActive
        {
            get
            {
                if (ActiveSensor != null)
                {
                    return ActiveSensor.IsActive;
                }

                return NormalSensor != null ? !NormalSensor.IsActive : ActivePin != null && ActivePin.Active;
            }
        }

        public bool IsNormal
        {
            get
            {
                if (NormalSensor != null)
                {
                    return NormalSensor.IsActive;
                }

                return ActiveSensor != null ? !ActiveSensor.IsActive : ActivePin == null || !ActivePin.Active;
            }
        }

        public void MoveActive()
        {
            mjAlarmLamp.Set(ActivePin, true);
            mjAlarmLamp.Set(NormalPin, false);
        }

        public void MoveNormal()
        {
            mjAlarmLamp.Set(ActivePin, false);
            mjAlarmLamp.Set(NormalPin, true);
        }
    }

    /// <summary>
    /// The vacuum table stand-in: the switch pin holds the vacuum, the blower is off meanwhile.
    /// </summary>
    public class mjVacuumTable
    {
        public mjOutputPin BlowerPin { get; set; }
        public mjOutputPin VacuumSwitchPin { get; set; }
        public List<mjOutputPin> VacuumLevelPins { get; } = new List<mjOutputPin>();
        public mjInputPin VacuumSensor { get; set; }

        public void Vacuumize()
        {
            mjAlarmLamp.Set(BlowerPin, false);
            mjAlarmLamp.Set(VacuumSwitchPin, true);
        }

        public void ReleaseVacuum()
        {
            mjAlarmLamp.Set(VacuumSwitchPin, false);
        }
    }
}
