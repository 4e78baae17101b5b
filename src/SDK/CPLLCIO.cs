/*
 * Setting errors that more than one platform reports.
 */
using System.Collections.Generic;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK
{
    public static class CPLLCIO
    {
        /// <summary>Marks each setting named by errorsOn with its message.</summary>
        public static void invalidUsernamePassword(Dictionary<string, string> errors, CPLLCSDKSettings settings)
        {
            lock (errors)
                foreach (string name in settings.errorsNames)
                    errors[name] = settings.errorsMessage;
        }
    }
}
