/*
 * The entity model of a power controller: each device carries its capabilities, a power bank
 * (one switchable load with its commands), the container of banks, and a component label.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Plain records of a power controller's entity model, filled in and read by other code: every
    /// base device gets one capabilities object holding a power bank, a bank container and a
    /// component label. Host.Command finds a bank by its label number and invokes its command
    /// actions, and Host.Describe prints each bank's label and isOn.
    /// </summary>
    public enum SOLNOTECPowerBankControlMode { FullControl }

    public class SOLNOTECRange
    {
        public double min;
        public double max;
        public double step;
    }

    public class SOLNOTECPowerBank
    {
        public bool isOn;
        public int numberOfLoads;
        public SOLNOTECPowerBankControlMode controlMode;
        public bool hasSetControlMode;
        public double cyclePowerDelay;
        public SOLNOTECRange cyclePowerDelayRange;
        /// <summary>
        /// The commands may be left null; Host.Command then reports the command as unavailable for
        /// that bank instead of invoking it.
        /// </summary>
        public Action onOn;
        public Action onOff;
        public Action onToggle;
        public Action onCyclePower;
    }

    public class SOLNOTECPowerBankContainer
    {
        /// <summary>
        /// Starts empty; a controller with no banks gets an empty outlet list in Host.Describe.
        /// </summary>
        public List<SOLNOTECPowerBankDevice> banks = new List<SOLNOTECPowerBankDevice>();
        public bool hasPowerOnSequence;
        public bool hasSetPowerOnSequence;
    }

    public class SOLNOTECComponentLabel
    {
        public int number;
        public string text;
    }

    public class SOLNOTECCapabilities
    {
        public SOLNOTECPowerBank powerBank { get; } = new SOLNOTECPowerBank();
        public SOLNOTECPowerBankContainer powerBankContainer { get; } = new SOLNOTECPowerBankContainer();
        public SOLNOTECComponentLabel deviceComponentLabel { get; } = new SOLNOTECComponentLabel();
    }

    public class SOLNOTECPowerControllerDevice : SOLNOTEC.BaseClass.SOLNOTECBaseDevice { }

    public class SOLNOTECPowerBankDevice : SOLNOTEC.BaseClass.SOLNOTECBaseDevice { }
}
