/*
 * Holds the fixed portal root addresses for the two service hosts.
 */
namespace PCAgentUI.URLs
{
    internal static class PORT_URLs
    {
        internal const string ww = "https://service.vendor.example/";
        internal const string cn = "https://service-cn.vendor.example/";
    }
}
