/*
 * Runs the DalveRen access calls once as a demo: a GetDataTest call, then a list of all
 * instruments, then the first instrument and its readings for a one-hour window, each printed as
 * indented JSON.
 */
using System;
using DalveRen;
namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var siteInfo = new SiteInfo();
            VelvoVoApiAccess.GetDataTest();

            var instruments = VelvoVoApiAccess.GetAllInstruments(siteInfo);
            Console.WriteLine(VelvoVoApiAccess.JsonToString(instruments));

            // instruments[0] needs at least one instrument in the list, or this line throws.
            var instrument = VelvoVoApiAccess.GetInstrument(siteInfo, instruments[0].id, out string result);
            Console.WriteLine(VelvoVoApiAccess.JsonToString(instrument));

            var readings = VelvoVoApiAccess.GetDisplacementsWithTimeStamp(siteInfo, "2020-01-01 10:00", "2020-01-01 11:00", instruments[0].id, out result);
            Console.WriteLine(VelvoVoApiAccess.JsonToString(readings));
        }
    }
}
