/*
 * A button-list device: builds its UI list through newList, which a derived list may replace, and
 * names the list's buttons after the device's buttons.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.Helper;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Builds the UI list through newList, then renames the first buttons after device.Buttons, up
    /// to number. With 3 device buttons and number 10, buttons 0 to 2 take the device's names and 3
    /// to 9 keep "item 4" to "item 10".
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList( ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10 )
        {
            this.owner = owner;
            this.device = device;
            onConsole = owner?.onConsole;
            // newList runs inside this base constructor, so an override sees owner and device but
            // nothing a derived constructor body sets later.
            _list = newList( item, number );
            for ( int i = 0; i < number && i < device.Buttons.Count; i++ )
                _list.setName( i, device.Buttons[i] );
        }

        public CPLLCSDKExtensionUIButtonList List => _list;

        protected virtual CPLLCSDKExtensionUIButtonList newList( String item, Int32 number )
        {
            // Buttons are numbered from id 100 and use the device's coverType style.
            return new CPLLCSDKExtensionUIButtonList( getOwner(), getButtonsDevice().coverType, 100, item, number );
        }

        protected SOLNOTECBaseDevice getDevice() => device;

        protected ICPLLCOwner getOwner() => owner;

        protected SOLNOTECListButtonsDevice getButtonsDevice() => device;
    }
}
