/*
 * The rest of SOLNOTECMibeTecFinder: which browsed hosts may be units, and the web service record
 * of each, looked up by browsing the HTTPS service type and the other web type at the same time, so
 * that both fit in one browse time, once a pass for all hosts; the HTTPS record is taken first.
 */
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECMibeTecFinder
    {
        /// <summary>
        /// The HTTPS and web browses of the current FindCandidates pass: the first ConfigService
        /// call starts them and every host's lookup reads the same answers.
        /// </summary>
        private Task<List<SOLNOTECMdnsService>> [] webBrowses;
        private readonly object webBrowsesLock = new object ();

        /// <summary>
        /// A host may be a unit when, with the fixed suffix stripped, it starts with the fixed
        /// prefix or contains the second fixed text, ignoring case.
        /// </summary>
        private static bool LooksLikeMibeTec (string h)
        {
            string x = PTRHost (h);

            return x != string.Empty &&
                  (x.StartsWith (c.sn ( 1257632276 ) , StringComparison.OrdinalIgnoreCase) ||
                   x.IndexOf (c.sn ( 1257632419 ) , StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The first record of this host among the HTTPS records, else among the other web
        /// records; null when neither holds one.
        /// </summary>
        private SOLNOTECMdnsService ConfigService (string host)
        {
            Task<List<SOLNOTECMdnsService>> [] browses;

            lock (webBrowsesLock)
            {
                browses = webBrowses ??= new [] { c.sn ( 1257632358 ) , c.sn ( 1257632372 ) }.Select (service => Task.Run (() => Browse (service))).ToArray ();
            }

            foreach (var browse in browses)
            {
                SOLNOTECMdnsService found = browse.Result.FirstOrDefault (s => string.Equals (PTRHost (s.Host) , PTRHost (host) , StringComparison.OrdinalIgnoreCase));

                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
