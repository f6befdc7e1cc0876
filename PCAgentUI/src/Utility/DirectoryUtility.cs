/*
 * Builds the shared data, database, data and log folder paths. All are rooted at a product folder
 * under %ALLUSERSPROFILE% whose name ends in MainWindow.PAAPP_NAME. Each call expands the variable
 * again and normalizes separators through Path.GetFullPath.
 */
using PCAgentUI.View;
using System;
using System.IO;

namespace PCAgentUI.Utility
{
    public static class DirectoryUtility
    {
        public static String GetDataDirectoryPath()
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(("%ALLUSERSPROFILE%/MIVOLIX/Mivolix " + MainWindow.PAAPP_NAME).TrimEnd(Path.DirectorySeparatorChar)));
        }

        public static String GetDBsPath()
        {
            return String.Concat(GetDataDirectoryPath(), "\\data\\DB");
        }

        public static String GetDataPath()
        {
            // Unlike the other paths, this one ends with a separator.
            return String.Concat(GetDataDirectoryPath(), "\\data\\");
        }

        public static String GetLogDirectoryPath()
        {
            return String.Concat(GetDataDirectoryPath(), "\\data\\log\\", MainWindow.PAAPP_NAME);
        }
    }
}
