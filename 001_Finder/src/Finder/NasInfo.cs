/*
 * Plain record of one discovered device, filled in field by field by the reply parser in Finder.
 */
using System.Collections.Generic;

namespace Finder
{
    public class NasInfo
    {
        public string IP;
        public int adminPort;
        public int secureAdminPort;
        public bool enableHTTPS;
        public bool forceEnableHTTPS;
        public string modelName;
        public byte[] firmware;
        public string sfirmware;
        public string name;
        public string MAC;
        public byte storageVersion;
        public int subtype;
        public List<string> subNet;
        /// <summary>
        /// firmware is 8 bytes because the parser copies 8 and convertVersion compares 8. subtype
        /// stays -1 unless a reply carries that sub-key.
        /// </summary>
        public NasInfo()
        {
            firmware = new byte[8];
            subtype = -1;
        }
    }
}
