/*
 * Holds the fixed addresses of the terms of use and privacy pages.
 */
namespace PCAgentUI.URLs
{
    internal static class PERMISSION_URLs
    {
        internal const string terms = "https://license.vendor.example/terms/";
        internal const string privacy = "https://license.vendor.example/privacy/";
    }
}
