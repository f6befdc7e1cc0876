/*
 * Reads the installed settings JSON once, in a static constructor that runs on the first access to
 * any SettingJson member, and exposes its values as static properties. The file path comes from
 * RequestServerConst.SettingJsonPath, and the parsed dynamic object's fields are copied into the
 * properties. The sign-server ID and password and the proxy user name and password are stored in
 * the file as Base64 and are decoded to ASCII here. Any failure while reading, parsing or decoding
 * surfaces as a TypeInitializationException, and the type stays unusable for the rest of the
 * process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace RequestServer
{
    /// <summary>
    /// This class gets values of setting keys
    /// </summary>
    public static class SettingJson
    {
        /// <summary>
        /// Constructor
        /// </summary>
        static SettingJson()
        {

            // Member access on this object is resolved at run time, so a field name that does not
            // match the file is only noticed when its value is converted or used.
            dynamic jsonObject;

            // Get Setting value
            using (StreamReader r = new StreamReader(RequestServerConst.SettingJsonPath))
            {
                var jsonString = r.ReadToEnd();

                jsonObject = JsonConvert.DeserializeObject(jsonString);
            }
            url = jsonObject.gatherServerURL;

            string wkCloud = jsonObject.cloud;

            // A blank or absent value and any value other than exactly "ali" (the comparison is
            // case-sensitive) all select AWS; for example "Ali" gives AWS.
            if (String.IsNullOrWhiteSpace(wkCloud))
            {
                cloud = CloudType.AWS;
            }
            else if (wkCloud == "ali")
            {
                cloud = CloudType.Ali;
            }
            else
            {
                cloud = CloudType.AWS;
            }
            agentCode = jsonObject.agentCode;
            certID = jsonObject.signServerID;
            // The stored value is Base64, decoded and then read as ASCII, so a value that is not
            // valid Base64 throws and aborts the whole constructor.
            certID = Encoding.ASCII.GetString(Convert.FromBase64String(certID));
            certPW = jsonObject.signServerPassword;
            certPW = Encoding.ASCII.GetString(Convert.FromBase64String(certPW));
            devices = jsonObject.devices;
            Proxy = jsonObject.proxy;
            // The dynamic value is converted to int on assignment, so a port that cannot be
            // converted also aborts the constructor.
            Proxy_port = jsonObject.proxy_port;
            Proxy_user_name = jsonObject.proxy_user_name;
            // The proxy credentials follow the same Base64-to-ASCII rule as the sign-server
            // credentials.
            Proxy_user_name = Encoding.ASCII.GetString(Convert.FromBase64String(Proxy_user_name));
            Proxy_password = jsonObject.proxy_password;
            Proxy_password = Encoding.ASCII.GetString(Convert.FromBase64String(Proxy_password));
        }

        /// <summary>
        /// URL of DC Server
        /// </summary>
        public static string url { get; set; }

        /// <summary>
        /// agentCode
        /// </summary>
        public static string agentCode { get; set; }

        /// <summary>
        /// CloudType
        /// </summary>
        public static CloudType cloud { get; set; }

        /// <summary>
        /// certID
        /// </summary>
        public static string certID { get; set; }

        /// <summary>
        /// certPW
        /// </summary>
        public static string certPW { get; set; }

        /// <summary>
        /// devices
        /// </summary>
        public static dynamic devices { get; set; }

        /// <summary>
        /// Proxy
        /// </summary>
        public static string Proxy { get; set; }

        /// <summary>
        /// Proxy Port
        /// </summary>
        public static int Proxy_port { get; set; }

        /// <summary>
        /// Proxy User
        /// </summary>
        public static string Proxy_user_name { get; set; }

        /// <summary>
        /// Proxy Password
        /// </summary>
        public static string Proxy_password  { get; set; }
    }
}
