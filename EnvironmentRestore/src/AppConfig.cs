using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PluginConfig
{
    public class SoftwareInfo
    {
        public string AppName { get; set; }
        public string BranchName { get; set; }
        public string PluginAgent { get; set; }
    }

    public class AppConfig
    {
        /// <summary>
        /// Reads the installed settings from the program's App.config; a missing or empty setting
        /// throws, so the caller stops and deletes nothing.
        /// </summary>
        public static SoftwareInfo LoadSoftInfo()
        {
            return new SoftwareInfo()
            {
                AppName = GetSetting("AppName"),
                BranchName = GetSetting("BranchName"),
                PluginAgent = GetSetting("PluginAgent")
            };
        }

        private static string GetSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
            {
                throw new ConfigurationErrorsException("Missing setting: " + key);
            }
            return value;
        }

        public static void KillProcess(Process[] processes)
        {
            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The folder that holds the running exe, which is the install folder.
        /// </summary>
        public static string GetExeFolder()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }
    }
}
