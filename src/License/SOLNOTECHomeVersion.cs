/*
 * Reads the control system firmware version once and caches it for the process. version and
 * atLeast both run Query under lock_home, so one caller sends the console command while others
 * wait. Query stops once a version is stored. After failures, the first three attempts run on
 * every call; after that, at most one attempt runs per 60000 ms of Environment.TickCount.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    /// <summary>
    /// The installed control system firmware version, read through a
    /// console command.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>                        onConsole;
        public static Action<string, Exception>             onException;

        private static readonly object                      lock_home = new object ();
        private static string                               lVersion  = string.Empty;
        /// <summary>
        /// lMajor and lMinor are meaningful only once lVersion is non-empty.
        /// </summary>
        private static int                                  lMajor    = 0;
        private static int                                  lMinor    = 0;
        private static int                                  lAttempts = 0;
        private static int                                  lLast     = 0;

        /// <summary>
        /// Dotted firmware version, or empty when not determinable.
        /// </summary>
        public static string version ()
        {
            onConsole?.Invoke (c.sn ( 1257633570 )); 

            lock (lock_home)
            {
                Query ();
                return lVersion;
            }
        }

        /// <summary>
        /// True when the installed firmware is at least major.minor;
        /// unknown is returned when the firmware version cannot be read.
        /// </summary>
        public static bool atLeast (int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke (string.Format ( c.sn ( 1257633539 ) , major , minor)); 

            lock (lock_home)
            {
                Query ();

                if (lVersion == string.Empty)
                {
                    return unknown;
                }

                // Example with firmware 2.8: atLeast(2, 7) and atLeast(1, 9) are true, while
                // atLeast(2, 9) and atLeast(3, 0) are false.
                return (lMajor > major) || ((lMajor == major) && (lMinor >= minor));
            }
        }

        private static void Query ()
        {
            if (lVersion != string.Empty)
            {
                return;
            }

            if (lAttempts >= 3 && Environment.TickCount - lLast < 60000)
            {
                return;
            }

            // The attempt is counted before the command is sent, so a throwing command counts too.
            lAttempts++;
            lLast = Environment.TickCount;

            onConsole?.Invoke (string.Format ( c.sn ( 1257633660 ) , lAttempts)); 

            try
            {
                string          reply   = string.Empty;                                                    
                bool            ok      = CrestronConsole.SendControlSystemCommand (c.sn ( 1257633620 ), ref reply);

                // Success depends on the parsed reply alone; ok is only logged.
                Match           m       = Parsed (reply);

                onConsole?.Invoke (string.Format ( c.sn ( 1257633703 ) , ok , m.Success)); 

                if (!m.Success)
                {
                    return;
                }

                lMajor = int.Parse (m.Groups [ 2 ].Value);
                lMinor = int.Parse (m.Groups [ 3 ].Value);

                // lVersion is written after both parses, so if int.Parse throws, for instance on
                // overflow, the version stays empty and a later call may retry.
                lVersion = m.Groups [ 1 ].Value;
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257633688 ) , ex); 
            }
        }

        private static Match Parsed (string reply)
        {
            onConsole?.Invoke (c.sn ( 1257633788 )); 

            Match  m = Match.Empty;

            // Two prefixes are tried in order, each escaped and followed by the same pattern; the
            // first match wins, and a null reply is searched as empty. With no match, the last
            // failed Match is returned, and its Success is false.
            foreach (string prefix in new [] { c.sn(1257633759) , c.sn(1257633748) })
            {
                m = Regex.Match (reply ?? string.Empty , Regex.Escape (prefix) + c.sn(1257633335));

                if (m.Success)
                {
                    break;
                }
            }

            return m;
        }
    }
}
