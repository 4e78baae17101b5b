/*
 * One outlet of a SOLNOTECMibeTec, presented as a relay device. setClose and setOpen ask the
 * controller to switch outlet Number on or off. Reported state is applied with SetLocal, which
 * returns whether anything changed.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class MibeTecOutlet : SOLNOTECRelayDevice
    {
        private SOLNOTECMibeTec  lController = null;
        private string       lApiId;

        public MibeTecOutlet (SOLNOTECMibeTec controller , int number , string apiId)
        {
            SetController (controller);
            Number          = number;
            SetApiId (apiId);

            ID              = string.Format ( c.sn ( 1257632083 ) , number);
            Name            = string.Format ( c.sn ( 1257632160 ) , number);
            Manufacturer    = c.sn ( 1257632143 );

            hasTransition   = false;
        }

        public SOLNOTECMibeTec Controller
        {
            get 
            { 
                return lController; 
            }
        }

        private void    SetController (SOLNOTECMibeTec v)
        {
            lController = v;
        }

        public string   ApiId
        {
            get 
            { 
                return lApiId; 
            }
        }

        internal void   SetApiId (string v)
        {
            lApiId = v;
        }

        public override void setClose ()
        {
            onConsole?.Invoke (string.Format ( c.sn ( 1257632130 ) , Number ) ); 
            Controller.setOutlet (Number , true);
        }

        public override void setOpen ()
        {
            onConsole?.Invoke (string.Format ( c.sn ( 1257632226 ) , Number ) ); 
            Controller.setOutlet (Number , false);
        }

        internal bool SetLocal (bool on , string name)
        {
            onConsole?.Invoke (string.Format ( c.sn ( 1257632195 ) , Number , on , name ) ); 
            // changed is true when the on state differs or when a non-empty name differs from
            // Name; a null or empty name never counts and leaves Name as is. Example: with isOn
            // true and Name "A", (true, "") gives false and (true, "B") gives true. isOn and state
            // are written even when nothing changed.
            bool changed = (isOn != on) || ((!string.IsNullOrEmpty (name)) && (name != Name));
            isOn  = on;
            state = on ? SOLNOTECMoveState.Closed : SOLNOTECMoveState.Open ;
            if (!string.IsNullOrEmpty (name))
            {
                Name = name;
            }
            return changed;
        }
    }
}
