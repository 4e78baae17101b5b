/*
 * A device shown as a list of named buttons, in the list style given by coverType.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> Buttons { get; } = new List<string>();
        public string coverType { get; set; } = "list";
    }
}
