/*
 * Plain shutdown settings: a time trigger, a charge-level trigger and a program to start before
 * shutdown, each an enable-plus-value pair, plus a force flag. All of them start disabled.
 */
namespace UPScom.Lib.Configuration
{
    public class ShutdownSettings
    {
        bool _useForceShutdown = false;

        public EnableValueOption<uint> ShutdownByTime
        {
            get { return _shutdownByTime; }
            set { _shutdownByTime = value; }
        }

        public EnableValueOption<byte> ShutdownBySOC
        {
            get { return _shutdownBySOC; }
            set { _shutdownBySOC = value; }
        }

        public EnableValueOption<ProcessInfoObjekt> StartAppBeforeShutdown
        {
            get { return _startAppBeforeShutdown; }
            set { _startAppBeforeShutdown = value; }
        }

        public bool ForceShutdown
        {
            get { return _useForceShutdown; }
            set { _useForceShutdown = value; }
        }

        /// <summary>
        /// The time value is a uint starting at 60 and the charge level is a byte starting at 20.
        /// The program entry starts with empty strings rather than null.
        /// </summary>
        EnableValueOption<uint> _shutdownByTime = new EnableValueOption<uint> { Enabled = false, Value = 60 };
        EnableValueOption<byte> _shutdownBySOC = new EnableValueOption<byte> { Enabled = false, Value = 20 };
        EnableValueOption<ProcessInfoObjekt> _startAppBeforeShutdown = new EnableValueOption<ProcessInfoObjekt> { Enabled = false, Value = new ProcessInfoObjekt { ProgramName = "", Arguments = "", WorkingDirectory = "" } };
    }
}
