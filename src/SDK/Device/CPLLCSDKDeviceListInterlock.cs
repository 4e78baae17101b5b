/*
 * Wraps a button-list device so that its list is an interlocking UI list, then exposes that list's
 * current selection and a mode setter. Both members reach the list through the inherited _list
 * field by a type check.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass.Helper;
using System;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock( ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10 ) : base( owner, device, item, number )
        {

        }

        protected override CPLLCSDKExtensionUIButtonList newList( String item, Int32 number )
        {
            onConsole?.Invoke( string.Format( "CPLLCSDKDeviceListInterlock::newList({0}): item {1} number {2}", getDevice().Name, item, number ) );
            return new CPLLCSDKExtensionUIListInterlock( getOwner(), getButtonsDevice().coverType, 100, item, number );
        }

        public String Current
        {
            get
            {
                // If _list is null or not an interlock list, an empty string is returned.
                return ( _list as CPLLCSDKExtensionUIListInterlock )?.Current ?? string.Empty;
            }
        }

        public void setMode( string mode)
        {
            // The message is logged even when the cast fails and setMode is skipped.
            onConsole?.Invoke( "CPLLCSDKDeviceListInterlock::setMode():" + getDevice().Name + " mode " + mode );
            ( _list as CPLLCSDKExtensionUIListInterlock )?.setMode( mode );
        }
    }
}
