/*
 * A UI list of number buttons, numbered from firstId, each named item and its position until
 * setName names it. An interlock list keeps one button on, the selected one, and setMode selects a
 * button by name.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass.Helper;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly string[] names;
        protected readonly bool[] states;

        public CPLLCSDKExtensionUIButtonList( ICPLLCOwner owner, string coverType, int firstId, string item, int number )
        {
            Owner = owner;
            CoverType = coverType;
            FirstId = firstId;
            names = Enumerable.Range( 1, number ).Select( i => item + " " + i ).ToArray();
            states = new bool[number];
        }

        public ICPLLCOwner Owner { get; }
        public string CoverType { get; }
        public int FirstId { get; }

        public string name( int index ) => names[index];

        public bool isOn( int index ) => states[index];

        public void setName( int index, string name ) { lock ( states ) names[index] = name; }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private int selected = -1;

        public CPLLCSDKExtensionUIListInterlock( ICPLLCOwner owner, string coverType, int firstId, string item, int number )
            : base( owner, coverType, firstId, item, number ) { }

        public string Current { get { lock ( states ) return selected < 0 ? string.Empty : names[selected]; } }

        /// <summary>Selects the button with this name; an unknown name keeps the selection.</summary>
        public void setMode( string mode )
        {
            int index = Array.IndexOf( names, mode );
            if ( index >= 0 ) select( index );
        }

        private void select( int index )
        {
            lock ( states )
            {
                selected = index;
                for ( int i = 0; i < states.Length; i++ ) states[i] = i == index;
            }
        }
    }
}
