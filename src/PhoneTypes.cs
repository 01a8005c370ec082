using System;
using System.Drawing;

namespace PhoneControl {
    // None comes first, so that a new view starts idle. Published as an int under "myState".
    public enum PhoneState { None, Calling, Ringing, SetupCall, WaitSetupCall, InACall }

    public enum MainState { Enabled, Disabled, Paused }

    public enum CommandType { Enable, Disable, Pause }

    public enum ControlType { ButtonCall, ButtonDecline, RingingIcon, InACallIcon }

    public enum PhoneCommand { CallMe, CallingYou, OurSessionIs, Decline }

    /// <summary>
    /// The message one view sends another through the state manager's SendObject.
    /// </summary>
    [Serializable]
    public class PhoneCommandObject {
        public PhoneCommand command;
        public string arg;

        public PhoneCommandObject(PhoneCommand command, string arg) {
            this.command = command;
            this.arg = arg;
        }
    }

    public static class ExclusiveControlDefinitions {
        public static readonly Color READYCOLOR = Color.LightGreen;
        public static readonly Color ACTIVECOLOR = Color.Gold;
        public static readonly Color SELECTIONCOLOR = Color.LightSkyBlue;
    }
}
