/*
 * Builds every file and directory path the agent uses from one base directory under the all-users
 * profile folder. Each property recomputes its path on every read: it expands the environment
 * variable, normalises the result through Path.GetFullPath and appends a fixed backslash-separated
 * suffix, so nothing is cached. SettingJson reads its file through SettingJsonPath.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace RequestServer
{
    /// <summary>
    /// This class defines constant values.
    /// </summary>
    public static class RequestServerConst
    {
        /// <summary>
        /// Function of getting data directory
        /// </summary>
        /// <returns>Path of data directory</returns>
        private static string GetDataDirectoryPath()
        {
            // ExpandEnvironmentVariables replaces %ALLUSERSPROFILE%, and GetFullPath turns the
            // forward slashes into backslashes and yields an absolute path without a trailing
            // separator. That is why each suffix below starts with a backslash.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%/MIVOLIX/Mivolix DC Agent for ECSP"));
        }

        /// <summary>
        /// Gets path of Setting.json.
        /// </summary>
        public static string SettingJsonPath
        {
            // Get path of Setting.json
            get
            {
                return GetDataDirectoryPath() + "\\setting.json";
            }
        }

        /// <summary>
        /// Gets output directory.
        /// </summary>
        public static string OutputDir
        {
            get
            {
                // This folder nests inside the LogDir path, which in turn nests inside DataDir.
                return GetDataDirectoryPath() + "\\data\\log\\RequestServer";
            }
        }

        /// <summary>
        /// Gets data directory.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return GetDataDirectoryPath() + "\\data";
            }
        }

        /// <summary>
        /// Gets log directory.
        /// </summary>
        public static string LogDir
        {
            get
            {
                return GetDataDirectoryPath() + "\\data\\log";
            }
        }

        /// <summary>
        /// Gets work directory.
        /// </summary>
        public static string WorkDir
        {
            get
            {
                return GetDataDirectoryPath() + "\\data\\work";
            }
        }

        /// <summary>
        /// Gets storage directory.
        /// </summary>
        public static string StorageDir
        {
            get
            {
                return GetDataDirectoryPath() + "\\data\\storage";
            }
        }
    }
}
