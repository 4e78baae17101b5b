/*
 * Discovers units in two stages. FindCandidates browses one mDNS service type and resolves the
 * host names that LooksLikeMibeTec accepts through ConfigService, on up to eight threads at a time.
 * It keeps the records that MibeTecOnly accepts and merges them per address into MibeTecFound
 * records with host name, port and HTTPS choice. Find then passes each candidate to Verify, which
 * logs in through a short-lived SOLNOTECMibeTec and fills model, MAC and host name from the status
 * it returns. The seconds property bounds both the browse and each thread join.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECMibeTecFinder
    {
        public Action<string>                 onConsole;
        public Action<string, Exception>      onException;
        public Action<MibeTecFound>            onFound;

        /// <summary>
        /// Browse duration in seconds, passed to SOLNOTECMdns.Browse; it also sets the per-thread
        /// join timeout, so the default 3 gives 3 * 1000 + 5000 = 8000 ms.
        /// </summary>
        private int  lSeconds      = 3;
        private int  lCheckSeconds = 5;

        public SOLNOTECMibeTecFinder () { }

        public int seconds
        {
            get 
            { 
                return lSeconds; 
            }
            set
            {
                lSeconds = value;
            }
        }

        public int checkSeconds
        {
            get 
            { 
                return lCheckSeconds; 
            }
            set
            {
                lCheckSeconds = value;
            }
        }

        /// <summary>
        /// A blank or whitespace username returns an empty list at once, without browsing. Any
        /// exception in discovery or in the verify loop is reported once and ends the loop. The
        /// returned list then holds only the units confirmed before it, and onFound has already
        /// fired for each of those, on the calling thread, in list order.
        /// </summary>
        public List<MibeTecFound> Find (string username, string password)
        {
            onConsole?.Invoke (c.sn ( 1257632547 ) + username); 
            List<MibeTecFound> found = new List<MibeTecFound> ();

            if (string.IsNullOrWhiteSpace (username))
            {
                onConsole?.Invoke (c.sn ( 1257632514 )); 
                return found;
            }

            try
            {
                List<MibeTecFound> candidates = FindCandidates ();

                onConsole?.Invoke (string.Format ( c.sn ( 1257632627 ) , candidates.Count , string.Join (c.sn ( 1257632677 ) , candidates.Select (f => f.Address)))); 

                foreach (MibeTecFound f in candidates)
                {
                    MibeTecFound  verified = Verify (f , username , password);

                    if (verified != null)
                    {
                        found.Add (verified);
                        onFound?.Invoke (verified);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257632700 ) , ex); 
            }

            onConsole?.Invoke (string.Format ( c.sn ( 1257632671 ) , found.Count)); 
            return found;
        }

        private List<MibeTecFound> FindCandidates ()
        {
            onConsole?.Invoke (c.sn ( 1257632765 )); 

            var found = Browse (c.sn ( 1257632724 ));

            // Host names are de-duplicated ignoring case, so "A" and "a" cost one ConfigService
            // call.
            var services = found
                .Select (s => s.Host)
                .Where (h => LooksLikeMibeTec (h))
                .Distinct (StringComparer.OrdinalIgnoreCase)
                .ToList ();
            
            onConsole?.Invoke (c.sn ( 1257632311 ) + string.Join (c.sn ( 1257628208 ) , services));

            List<SOLNOTECMdnsService> records = new List<SOLNOTECMdnsService> ();

            // Each pass browses the web service types afresh.
            lock (webBrowsesLock) { webBrowses = null; }

            // Hosts are handled eight at a time, and each batch is joined before the next starts:
            // 20 hosts run as batches of 8, 8 and 4, so at most eight ConfigService calls run at
            // once.
            for (int i = 0; i < services.Count; i += 8)
            {
                List<Thread>  threads = services.Skip (i).Take (8).Select (h => new Thread (delegate () { SOLNOTECMdnsService  cfg = ConfigService (h); if (cfg != null) { lock (records) { records.Add (cfg); } } })).ToList ();

                foreach (Thread thread in threads)
                {
                    thread.Start ();
                }

                foreach (Thread thread in threads)
                {
                    // Join only waits. A thread still running after the timeout is not stopped,
                    // and a result it adds after the merge below has released the lock is not
                    // among the returned candidates.
                    thread.Join (seconds * 1000 + 5000); 
                }
            }

            // Records are merged per address, ignoring case, so several services advertised by one
            // unit yield one MibeTecFound.
            Dictionary<string , MibeTecFound>  byIP = new Dictionary<string , MibeTecFound> (StringComparer.OrdinalIgnoreCase);

            lock (records)
            {
                foreach (SOLNOTECMdnsService f in records.Where (MibeTecOnly))
                {
                    if (string.IsNullOrEmpty (f.Address))
                    {
                        continue;
                    }

                    MibeTecFound  entry;

                    if (!byIP.TryGetValue (f.Address , out entry))
                    {
                        entry = byIP [f.Address] = new MibeTecFound { Address = f.Address };
                    }

                    // Only the first record that yields a name sets Hostname. The host with the
                    // fixed suffix stripped by PTRHost is preferred, then the record's Name when
                    // it starts with the fixed prefix; otherwise it stays empty for a later record
                    // to fill.
                    if (entry.Hostname == string.Empty)
                    {
                        entry.Hostname = PTRHost (f.Host) != string.Empty ? PTRHost (f.Host) : (f.Name ?? string.Empty).StartsWith (c.sn ( 1257632276 ) , StringComparison.OrdinalIgnoreCase) ? f.Name : string.Empty ;
                    }

                    bool  https = f.Service.StartsWith (c.sn ( 1257632358 ) , StringComparison.OrdinalIgnoreCase);

                    if ((https || f.Service.StartsWith (c.sn ( 1257632372 ) , StringComparison.OrdinalIgnoreCase)) && (f.Port > 0))
                    {
                        // An HTTPS record always wins; a record with the other prefix only sets
                        // the port while no HTTPS record has been merged, and its port 80 is
                        // stored as 0. Example: other:80 then HTTPS:443 ends as 443 with Https
                        // true, while HTTPS:443 then other:8080 stays 443.
                        if (https || !entry.Https)
                        {
                            entry.Port  = (f.Port == 80 && !https) ? 0 : f.Port;
                            entry.Https = https;
                        }
                    }
                }
            }

            return byIP.Values.ToList ();
        }

        private List<SOLNOTECMdnsService> Browse (string service)
        {
            onConsole?.Invoke (c.sn ( 1257632323 ) + service); 
            using (SOLNOTECMdns  mdns = new SOLNOTECMdns { onConsole = onConsole , onException = onException })
            {
                return mdns.Browse (service , seconds);
            }
        }

        /// <summary>
        /// Accepts a record when its host (after PTRHost) or its Name starts with the fixed prefix
        /// or contains a second fixed text, all compared ignoring case; a null Name counts as
        /// empty.
        /// </summary>
        private static bool MibeTecOnly (SOLNOTECMdnsService f)
        {
            string h = PTRHost (f.Host);

            return  h.StartsWith (c.sn ( 1257632276 ) , StringComparison.OrdinalIgnoreCase) ||
                   (f.Name ?? string.Empty).StartsWith (c.sn ( 1257632276 ) , StringComparison.OrdinalIgnoreCase) || 
                    h.IndexOf (c.sn ( 1257632419 ) , StringComparison.OrdinalIgnoreCase) >= 0 || 
                   (f.Name ?? string.Empty).IndexOf (c.sn ( 1257632419 ) , StringComparison.OrdinalIgnoreCase) >= 0 ;
        }

        private MibeTecFound Verify (MibeTecFound f , string username , string password)
        {
            onConsole?.Invoke (string.Format ( c.sn ( 1257632438 ) , f.Address, f.Port)); 
            try
            {
                SOLNOTECMibeTec  unit = new SOLNOTECMibeTec { checkSeconds = checkSeconds, useHttps = f.Https };

                unit.setConsole (onConsole);
                unit.onException = onException;

                bool? ok = unit.Login (f.Address , username , password , f.Port , out JObject  status);

                unit.Dispose ();

                // Only false counts as a refusal, and null goes on to the status check. A refused
                // candidate is kept only when its host name starts with the fixed prefix; it comes
                // back with LoginRefused set and Model and MAC left empty.
                if (ok == false)
                {
                    if (f.Hostname.StartsWith (c.sn ( 1257632276 ) , StringComparison.OrdinalIgnoreCase))
                    {
                        f.LoginRefused = true;
                        return f;
                    }

                    return null;
                }

                // The status must hold a field whose text equals a fixed value, ignoring case; a
                // null status or any other value drops the unit.
                if ((status == null) || !string.Equals (SOLNOTECJson.text (status [c.sn(1257632494)], string.Empty), c.sn(1257632480) , StringComparison.OrdinalIgnoreCase))
                {
                    onConsole?.Invoke (c.sn ( 1257632496 ) + f.Address + c.sn ( 1257632471 ) ); 
                    return null;
                }

                f.Model         = SOLNOTECJson.text (status [ c.sn(1257631297) ] , string.Empty , true);

                JArray  macs    = status [ c.sn(1257631330) ] as JArray;
                f.MAC           = (macs != null && macs.Count > 0) ? macs [0].ToString () : string.Empty;

                string  host    = SOLNOTECJson.text (status [ c.sn(1257632060) ] , string.Empty , true);

                if (!string.IsNullOrEmpty (host))
                {
                    f.Hostname  = host;
                }

                return f;
            }
            catch (Exception ex)
            {
                onException?.Invoke (c.sn ( 1257632013 ) + f.Address , ex); 
                return null;
            }
        }

        private static string InverseOctet (string Octet)
        {
            string  inv = ( Octet ?? string.Empty).Trim ().TrimEnd ('.');

            if (!inv.StartsWith (c.sn ( 1257632108 ) , StringComparison.Ordinal) || (inv.IndexOf (c.sn ( 1257632100 ) , StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return string.Empty;
            }

            return inv;
        }

        /// <summary>
        /// Null becomes empty, and whitespace and trailing dots are trimmed. When the name ends
        /// with the fixed suffix, ignoring case, its last six characters are removed.
        /// </summary>
        private static string PTRHost (string h)
        {
            string  x = (h ?? string.Empty).Trim ().TrimEnd ('.');

            if (!x.EndsWith (c.sn ( 1257632119 ) , StringComparison.OrdinalIgnoreCase))
            {
                return x;
            }

            return x.Substring (0 , x.Length - 6);
        }
    }
}
