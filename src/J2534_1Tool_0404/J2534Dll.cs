/*
 * Describes one installed J2534 interface library: its names, vendor, function-library path and
 * supported protocols, with a protocol lookup and ordering by Name.
 */
using System;
using System.Collections.Generic;

namespace J2534_1Tool_0404
{
    internal class J2534Dll : IComparable
    {
        public string Name { get; set; } // friendly name of interface as well
        public string LongName { get; set; } // vendor - name
        public string FunctionLibrary { get; set; }
        public List<ProtocolId> SupportedProtocols = new List<ProtocolId>();  // supported protocols
        public string Vendor { get; set; }
         /// <summary>
         /// Only LongName is set here; Name, Vendor and FunctionLibrary are left for the caller to
         /// fill.
         /// </summary>
         public J2534Dll(string name)
        {
            LongName = name;
        }

        public bool IsProtocolSupported(ProtocolId p)
        {
            foreach (ProtocolId x in SupportedProtocols)
            {
                if (x == p)
                    return true;
            }
            return false;
        }

        // Override the ToString method:
        public override string ToString()
        {
            return Vendor + " - " + Name;
        }
        public int CompareTo(object obj)
        {
            // Orders by Name alone; obj must be a J2534Dll, or the cast throws.
            var j = (J2534Dll)obj;
            return (String.Compare(Name, j.Name));
        }
    }
}
