/*
 * The plain device records that drivers hand to the platform: a base device with identity,
 * availability and capabilities, and a relay device (one switchable output) built on it.
 */
using System;
using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState { Open, Closed }

    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();
    }

    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public int Number { get; set; }
        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.Closed;
        public bool hasTransition { get; set; }

        /// <summary>Switches the output on.</summary>
        public virtual void setClose() { }

        /// <summary>Switches the output off.</summary>
        public virtual void setOpen() { }
    }
}
