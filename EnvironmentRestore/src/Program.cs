/*
 * Stops the plugin's running processes and then deletes its files from the folder this program
 * runs from. The names come from PluginConfig and replace the built-in defaults, so the later kill
 * and delete steps use the configured names. Each step swallows its exceptions, so the program
 * ends quietly whatever fails.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace EnvironmentRestore
{
    class Program
    {
        static string APP_NAME = "NORVOVAN-CAMS Plugin";
        static string BRANCH_NAME = "NORVOVAN-CAMS Plugin";
        static string PLUGIN_AGENT_NAME = "NORVOVANCamsPluginAgent";

        /// <summary>
        /// Files removed from the install folder; each is deleted in its own try, so one failure
        /// does not stop the rest.
        /// </summary>
        static readonly string[] Files = new string[]
        {
            "ico.ico", "PluginProtocol.dll", "itextsharp.dll", "Newtonsoft.Json.dll", "user32.dll", "WindowsBase.dll"
        };

        static void Main(string[] args)
        {
            try
            {
                // If loading throws, the outer catch ends the program before anything is killed or
                // deleted.
                PluginConfig.SoftwareInfo appInfo = PluginConfig.AppConfig.LoadSoftInfo();

                APP_NAME = appInfo.AppName;
                BRANCH_NAME = appInfo.BranchName;
                PLUGIN_AGENT_NAME = appInfo.PluginAgent;

                //Kill process của NORVOVAN-CAMS Plugin

                try
                {                    
                    //Kill process của RPA-Plugin
                    Process[] processesRPA = Process.GetProcessesByName(BRANCH_NAME);
                    // Processes are ended first because Windows keeps files open by a running
                    // process locked against deletion.
                    PluginConfig.AppConfig.KillProcess(processesRPA);

                    //Kill process PluginAgent
                    Process[] processesPluginAgent = Process.GetProcessesByName(PLUGIN_AGENT_NAME);
                    PluginConfig.AppConfig.KillProcess(processesPluginAgent);
                }
                catch (Exception)
                {

                }

                // GET FOLDER INSTALL
                string exeFolder = PluginConfig.AppConfig.GetExeFolder();
                DirectoryInfo di = new DirectoryInfo(exeFolder);

                #region XOA CAC FILE LIEN QUAN

                foreach (string path in Files)
                {
                    try
                    {
                        System.IO.File.Delete(di.ToString() + "\\" + path);
                    }
                    catch (Exception) { }
                }

                try
                {
                    // For install folder C:\App and AppName X this removes C:\App\X.exe, then
                    // C:\App\X.exe.config; if the first call throws, the second is skipped.
                    System.IO.File.Delete(di.ToString() + "\\" + APP_NAME + ".exe");
                    System.IO.File.Delete(di.ToString() + "\\" + APP_NAME + ".exe.config");
                }
                catch (Exception) { }

                #endregion


            }
            catch (Exception)
            {
            }
        }
    }
}
