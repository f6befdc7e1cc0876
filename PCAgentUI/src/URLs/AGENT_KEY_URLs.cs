/*
 * Holds the two fixed agent-key page addresses, one for each service host.
 */
namespace PCAgentUI.URLs
{
    internal static class AGENT_KEY_URLs
    {
        internal const string ww = "https://service.vendor.example/service/printermanagement?content=agent-key";
        internal const string cn = "https://service-cn.vendor.example/service/printermanagement?content=agent-key";
    }
}
