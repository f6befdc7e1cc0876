/*
 * Reads the Windows user's nation setting through kernel32 and reports whether its three-letter
 * ISO code is the one for China. GetMachineCurrentLocation makes three calls in order: the user's
 * nation geo ID, the user's default locale ID, then a geo info lookup for that ID, which fills a
 * text buffer with the code.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace PCAgentUI.Utility
{
    public static class LocationUtility
    {
        private const int SYSGEOTYPE_GEO_ISO3 = 5;

        private enum GeoClass
        {
            Nation = 16,
            Region = 14
        }

        #region Kernel 32
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetUserGeoID", SetLastError = true, ExactSpelling = true)]
        private static extern int GetUserGeoID(
            GeoClass geoClass
            );
        [DllImport("kernel32.dll", EntryPoint = "GetUserDefaultLCID")]
        private static extern int GetUserDefaultLCID();
        [DllImport("kernel32.dll", EntryPoint = "GetGeoInfo")]
        private static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);
        #endregion

        private static string GetMachineCurrentLocation()
        {
            int geoId = GetUserGeoID(GeoClass.Nation);
            int lanId = GetUserDefaultLCID();
            StringBuilder sGeo = new StringBuilder(100);
            // If this call writes nothing, sGeo stays empty, so the method returns an empty string
            // and IsChina gives false.
            GetGeoInfo(geoId, SYSGEOTYPE_GEO_ISO3, sGeo, sGeo.Capacity, lanId);
            return sGeo.ToString().Trim();
        }

        public static bool IsChina()
        {
            // String.Equals here is ordinal and case-sensitive, so only the exact text "CHN"
            // matches.
            return GetMachineCurrentLocation().Equals("CHN");
        }
    }
}
