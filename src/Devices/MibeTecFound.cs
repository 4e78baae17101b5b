/*
 * Result record for one discovered unit, filled in two stages by SOLNOTECMibeTecFinder: discovery
 * sets Address, Hostname, Port and Https, and verification adds Model, MAC and, for a refused
 * login, LoginRefused. All strings start empty rather than null, so the finder's Hostname ==
 * string.Empty and StartsWith checks work on a fresh record. Port 0 means no explicit port; the
 * finder stores a non-HTTPS port 80 as 0.
 */
namespace SOLNOTEC.Devices
{
    public class MibeTecFound
    {
        private string  lAddress      = string.Empty;
        private int     lPort         = 0;
        private string  lHostname     = string.Empty;
        private string  lModel        = string.Empty;
        private string  lMAC          = string.Empty;
        private bool    lLoginRefused = false;
        private bool    lHttps        = false;

        public MibeTecFound () { }

        public string Address
        {
            get 
            { 
                return lAddress; 
            }
            set
            {
                lAddress = value;
            }
        }

        public int Port
        {
            get 
            { 
                return lPort; 
            }
            set
            {
                lPort = value;
            }
        }

        public string Hostname
        {
            get 
            { 
                return lHostname; 
            }
            set
            {
                lHostname = value;
            }
        }

        public string Model
        {
            get 
            { 
                return lModel; 
            }
            set
            {
                lModel = value;
            }
        }

        public string MAC
        {
            get 
            { 
                return lMAC; 
            }
            set
            {
                lMAC = value;
            }
        }

        public bool LoginRefused
        {
            get 
            { 
                return lLoginRefused; 
            }
            set
            {
                lLoginRefused = value;
            }
        }

        public bool Https
        {
            get 
            { 
                return lHttps; 
            }
            set
            {
                lHttps = value;
            }
        }

        public override string ToString ()
        {
            // Parts are joined with a fixed separator, and the port part appears only when Port is
            // above 0. A record with Port 0 shows host name, address and model alone, plus the
            // fixed marker when LoginRefused is set.
            return Hostname + c.sn ( 1257628208 ) + Address + (Port > 0 ? string.Format ( c.sn ( 1257629707 ) , Port) : string.Empty) + c.sn ( 1257628208 ) + Model + (LoginRefused ? c.sn ( 1257632074 ) : string.Empty);
        }
    }
}
