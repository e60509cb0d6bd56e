/*
 * Runs the built EnvironmentRestore program under Mono in a temporary folder laid out like an
 * installed plug-in, and checks which processes it stops and which files it deletes. The
 * constructor copies the assembly that holds PluginConfig.AppConfig there as
 * EnvironmentRestore.exe and fills the folder with placeholder files. Each test then writes the
 * config the program reads, starts sleep processes under the configured names and runs the
 * program. Dispose deletes the folder again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class EnvironmentRestoreTests : IDisposable
    {
        /// <summary>
        /// Placeholder files the restore is expected to remove; unrelated.txt is the control that
        /// must survive.
        /// </summary>
        private static readonly string[] Listed = { "ico.ico", "PluginProtocol.dll", "itextsharp.dll", "Newtonsoft.Json.dll", "user32.dll", "WindowsBase.dll" };
        private readonly string folder = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random suffix keeps the app, branch and agent names of each run apart from any other
        /// process of the same kind.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public EnvironmentRestoreTests()
        {
            Directory.CreateDirectory(folder);
            File.Copy(typeof(PluginConfig.AppConfig).Assembly.Location, Path.Combine(folder, "EnvironmentRestore.exe"));
            foreach (string name in Listed)
            {
                File.WriteAllText(Path.Combine(folder, name), "x");
            }
            File.WriteAllText(Path.Combine(folder, "App " + id + ".exe"), "x");
            File.WriteAllText(Path.Combine(folder, "App " + id + ".exe.config"), "x");
            File.WriteAllText(Path.Combine(folder, "unrelated.txt"), "x");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private void WriteConfig(bool withAgent)
        {
            // Leaving PluginAgent out is the case in which the second test expects nothing at all
            // to be stopped or deleted.
            string agent = withAgent ? "<add key=\"PluginAgent\" value=\"Agent" + id + "\" />" : "";
            File.WriteAllText(Path.Combine(folder, "EnvironmentRestore.exe.config"),
                "<configuration><appSettings><add key=\"AppName\" value=\"App " + id + "\" /><add key=\"BranchName\" value=\"Branch " + id + "\" />" + agent + "</appSettings></configuration>");
        }

        /// <summary>A copy of sleep named as the plug-in's process, so GetProcessesByName finds it.</summary>
        private Process StartNamed(string name)
        {
            string path = Path.Combine(folder, name);
            File.Copy("/bin/sleep", path);
            // Waiting for chmod to finish makes sure the copy is executable before it is started.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return Process.Start(path, "60");
        }

        private void RunRestore()
        {
            var info = new ProcessStartInfo("mono", "EnvironmentRestore.exe") { WorkingDirectory = folder, UseShellExecute = false };
            // MONO_IOMAP=all makes Mono resolve paths case-insensitively and accept backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(info);
            // A one-minute bound makes a hanging restore fail the test instead of blocking the
            // run.
            Assert.True(p.WaitForExit(60000));
        }

        [Fact]
        public void StopsThePluginAndRemovesItsFiles()
        {
            WriteConfig(true);
            Process branch = StartNamed("Branch " + id);
            Process agent = StartNamed("Agent" + id);

            RunRestore();

            // Both named processes must have ended within five seconds of the restore finishing.
            Assert.True(branch.WaitForExit(5000));
            Assert.True(agent.WaitForExit(5000));
            foreach (string name in Listed)
            {
                Assert.False(File.Exists(Path.Combine(folder, name)), name);
            }
            Assert.False(File.Exists(Path.Combine(folder, "App " + id + ".exe")));
            Assert.False(File.Exists(Path.Combine(folder, "App " + id + ".exe.config")));
            Assert.True(File.Exists(Path.Combine(folder, "unrelated.txt")));
        }

        [Fact]
        public void MissingSettingStopsAndDeletesNothing()
        {
            WriteConfig(false);
            Process branch = StartNamed("Branch " + id);

            RunRestore();

            // With the setting missing the branch process is still running, so the test has to
            // kill it itself.
            Assert.False(branch.HasExited);
            branch.Kill();
            Assert.True(File.Exists(Path.Combine(folder, "ico.ico")));
            Assert.True(File.Exists(Path.Combine(folder, "App " + id + ".exe")));
        }
    }
}
