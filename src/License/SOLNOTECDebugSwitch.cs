/*
 * Decides whether the driver's logger runs by OR-ing four sources: the atStart value fixed at
 * construction, the last sample of alsoOn, and two SOLNOTECFileFlag watchers on one fixed folder,
 * one named after the assembly and one with a fixed default name. Start follows construction and
 * the setting of alsoOn; it reads the driver version and starts the flag watchers, plus a
 * SOLNOTECPolling that re-samples alsoOn when it is set. Flag changes and changed samples lead to
 * EvaluateLater, which flips isOn, starts the logger on a turn-on and raises onChanged.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The driver's debug switch.
    /// 
    /// Logging is turned on when the driver starts with debugging enabled,
    /// when alsoOn reports true, or when one of the flag files is present.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool>                 onChanged;
        public Action<string, Exception>    onException;
        public Action<string>               onConsole;

        /// <summary>
        /// Read only by Start: if it is still null then, no polling is created and later
        /// assignments are never sampled.
        /// </summary>
        public Func<bool> alsoOn;

        private bool                    lIsOn      = false;
        private readonly Assembly       lAssembly;
        private readonly string         lModule;
        private readonly bool           lAtStart;
        private SOLNOTECLogger             lLogger    = new SOLNOTECLogger ();
        private SOLNOTECFileFlag           lFlagSku;
        private SOLNOTECFileFlag           lFlagDefault;
        private SOLNOTECPolling            lPolling;
        private bool                    lalsoOn    = false;
        private bool                    lDisposed  = false;
        private string                  lVersion   = c.sn ( 1257631805 );
        private readonly object         lock_switch = new object ();

        public SOLNOTECDebugSwitch (Assembly assembly , string module , bool atStart)
        {
            lAssembly       = assembly;
            lModule         = module;
            lAtStart        = atStart;

            // With atStart true the logger starts here, before Start runs and before callbacks can
            // be attached, so onChanged is never raised for this initial state. Because lAtStart
            // is part of every evaluation, logging then cannot turn off.
            SetIsOn (atStart);

            if (isOn)
            {
                OpenLogging ();
            }
        }

        public SOLNOTECLogger Logger
        {
            get 
            { 
                return lLogger; 
            }
        }

        private void    SetLogger (SOLNOTECLogger v)
        {
            lLogger = v;
        }

        public bool isOn
        {
            get 
            { 
                return lIsOn; 
            }
        }

        private void    SetIsOn (bool v)
        {
            lIsOn = v;
        }

        /// <summary>
        /// Driver version, as read from the assembly's resource.
        /// </summary>
        public string driverVersion
        {
            get 
            { 
                return lVersion; 
            }
        }

        private void SetdriverVersion (string v)
        {
            lVersion = v;
        }

        public void Dispose()
        {
            onConsole?.Invoke (c.sn ( 1257631797 )); 

            // lDisposed is set first so that polling or flag callbacks arriving during teardown
            // return early in Sample and EvaluateLater. The null checks let Dispose run before
            // Start, when the flags and polling do not exist yet.
            lDisposed = true;

            if (lPolling != null)
            {
                lPolling.Dispose ();
            }

            if (lFlagSku != null)
            {
                lFlagSku.Dispose ();
            }

            if (lFlagDefault != null)
            {
                lFlagDefault.Dispose ();
            }

            if (Logger != null)
            {
                Logger.Stop ();
            }
        }

        /// <summary>
        /// Call once, near the top of Initialize ().
        /// </summary>
        public void Start ()
        {
            // The assembly's simple name serves as the sku and so as the name of the first flag
            // file.
            string  sku = lAssembly.GetName ().Name;

            SetdriverVersion (SOLNOTECLicenseFiles.driverVersion (lAssembly));

            if (driverVersion == string.Empty)
            {
                SetdriverVersion (c.sn ( 1257631805 ));
            }

            onConsole?.Invoke (c.sn ( 1257631766 ) + sku);

            if (lAtStart)
            {
                CrestronConsole.PrintLine (lModule + c.sn ( 1257628208 ) + driverVersion + c.sn ( 1257631830 ));
            }

            // Both flags watch the same folder, one file named after the sku and one with a fixed
            // default name; SOLNOTECLicenseFiles.flagExists checks the same two names in the
            // folder it is given.
            lFlagSku        = new SOLNOTECFileFlag (c.sn ( 1257631906 ) , sku);
            lFlagDefault    = new SOLNOTECFileFlag (c.sn ( 1257631906 ) , c.sn ( 1257631898 ));

            foreach (SOLNOTECFileFlag flag in new [] { lFlagSku , lFlagDefault })
            {
                flag.onException = OnException;
                flag.onChanged   = OnFlagChanged;
                flag.Start ();
            }

            if (alsoOn == null)
            {
                return;
            }

            // alsoOn is re-sampled through SOLNOTECPolling with the interval argument 30, and once
            // immediately below, so its current value counts without waiting for the first tick.
            lPolling              = new SOLNOTECPolling ();
            lPolling.lowPriority  = false;
            lPolling.onException  = OnPollingException;
            lPolling.onTimedout   = delegate ()                        { Sample (); };
            lPolling.Start (30);

            Sample ();
        }

        private void Sample ()
        {
            if (lDisposed)
            {
                return;
            }

            // If alsoOn throws, the error is reported and the sample counts as false. Evaluation
            // runs only on a change: samples true, true, false trigger it on the first and third.
            bool  v = false;

            try
            {
                v = alsoOn != null && alsoOn ();
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257631888 ) , ex); 
            }

            if (v == lalsoOn)
            {
                return;
            }

            lalsoOn = v;
            EvaluateLater ();
        }

        /// <summary>
        /// Timestamped message through the logger.
        /// </summary>
        public void Log (string message)
        {
            Logger.Log (message);
        }

        /// <summary>
        /// Re-reads the sources and starts the logger when logging turns on.
        /// onChanged is raised outside lock_switch.
        /// </summary>
        private void EvaluateLater ()
        {
            onConsole?.Invoke (c.sn ( 1257631986 ));

            if (lDisposed)
            {
                return;
            }

            // The sources are combined under lock_switch so flag callbacks and polling evaluate
            // one at a time; an unchanged result returns early without printing or raising
            // onChanged.
            bool  v; lock (lock_switch)
            {
                v = 
                    lAtStart                                                    ||
                    lalsoOn                                                     ||
                    (lFlagSku != null         && lFlagSku.isSet)                ||
                    (lFlagDefault != null     && lFlagDefault.isSet)            ||
                    false;
                
                if (v == isOn)
                {
                    return;
                }

                CrestronConsole.PrintLine (lModule + c.sn ( 1257628208 ) + driverVersion + c.sn ( 1257631956 ) + (v ? c.sn ( 1257628403 ) : c.sn ( 1257628413 ) ));

                SetIsOn (v);

                // Only a turn-on touches the logger. Turning off changes isOn and raises onChanged
                // but leaves the logger running until Dispose stops it.
                if (v)
                {
                    OpenLogging ();
                }
            }
            
            onChanged?.Invoke (v);
        }

        private void OpenLogging ()
        {
            Logger.Start ();

            // A displayMessage handler already set is kept; otherwise messages go to the console
            // prefixed with the module name.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = OnDisplayMessage;
            }
        }

        private void OnException (string text, Exception ex)
        {
            onException?.Invoke (text , ex);
        }

        private void OnFlagChanged (bool v)
        {
            EvaluateLater ();
        }

        private void OnPollingException (string text , Exception ex)
        {
            onException?.Invoke (text , ex);
        }

        private void OnDisplayMessage (string text)
        {
            CrestronConsole.PrintLine (lModule + c.sn ( 1257628208 ) + text);
        }
    }
}
