/*
 * Loads the uploader's settings once from a JSON file in the machine-wide program data folder, and
 * builds the file and folder paths used for configuration and logs. UploaderSetting's static
 * constructor runs on first access to any setting and reads the file named by
 * UploaderConst.UploaderConfig, so that file must exist by then. UploaderConst rebuilds the folder
 * path on every property read.
 */
using System;
using System.IO;

namespace Uploader
{
    public static class UploaderSetting
    {
        //Static constructor
        static UploaderSetting()
        {
            //Read configuration file.
            dynamic parts;
            // If the file is missing or unreadable, the exception surfaces as a
            // TypeInitializationException and UploaderSetting stays unusable for the rest of the
            // process.
            using (StreamReader sr = new StreamReader(UploaderConst.UploaderConfig))
            {
                //Read configuration json file.
                string configStr = sr.ReadToEnd();
                parts = Newtonsoft.Json.JsonConvert.DeserializeObject(configStr);
            }
            // Values are read by exact JSON key name through dynamic binding and converted to
            // string at runtime.
            DatabasePath = parts.databasePath;
            Storage = parts.storage;
            WorkingPath = parts.workingPath;
            GatherServerURL = parts.gatherServerURL;
        }

        public static string DatabasePath { get; set; }
        public static string Storage { get; set; }
        public static string WorkingPath { get; set; }
        public static string GatherServerURL { get; set; }
    }


    public static class UploaderConst
    {
        private static string GetDirectoryPath(string dirName)
        {
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }
            return dirName;
        }
      
        private static string GetDataDirectoryPath()
        {
            // Define data directory.
            string dataDirPath = "%ALLUSERSPROFILE%/MIVOLIX/Mivolix DC Agent for ECSP";

            // Expand environment variables in the data directory.
            string unexpandPath = dataDirPath.TrimEnd(Path.DirectorySeparatorChar);
            // GetFullPath then turns the forward slashes into the platform separator.
            string expandPath = Environment.ExpandEnvironmentVariables(unexpandPath);
            return Path.GetFullPath(expandPath);
        }
        //uploader configuration file path
        public static string UploaderConfig
        {
            get { return GetDataDirectoryPath() + @"\setting.json"; }
        }

        //log output directory.
        public static string OutputDir
        {
            // Each read creates the log folder and any missing parents, so callers can write logs
            // straight away.
            get { return GetDirectoryPath(GetDataDirectoryPath() + @"\data\log\Uploader"); }
        }

        //Setting JSON File path
        public static string SettingJson
        {
            // Same path as UploaderConfig.
            get { return GetDataDirectoryPath() + @"\setting.json"; }
        }
    }
}
