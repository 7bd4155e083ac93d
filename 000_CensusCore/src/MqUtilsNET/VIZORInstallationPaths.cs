using System;

namespace MqUtilsNET
{
    public static class VIZORInstallationPaths
    {
        /// <summary>
        /// The server folder: the environment variable CENSUS_SERVER_FOLDER, else the program's base directory.
        /// </summary>
        public static string ServerFolder()
        {
            string folder = Environment.GetEnvironmentVariable("CENSUS_SERVER_FOLDER");
            return string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
        }
    }
}
