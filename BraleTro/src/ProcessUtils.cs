/*
 * Starts a background thread that, after a delay, pins the windows of every process with a fixed
 * name on top via ProcessManager.
 */
using System.Diagnostics;
using System.Threading;

namespace BraleTro
{
    public class ProcessUtils
    {
        public static void SetPinDialogAlwaysTop()
        {
            try
            {
                // The thread waits 7 seconds before looking up processes, so the target process's
                // window has time to appear first. The surrounding try only covers creating and
                // starting the thread.
                Thread thdSetAlwaysTop = new System.Threading.Thread(delegate ()
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(7000);
                    var pns = Process.GetProcessesByName("norvovan_cms_token_manager");
                    foreach (var pn in pns)
                    {
                        ProcessManager.SetProcessAlwaysTop(pn);
                    }
                });
                thdSetAlwaysTop.Start();
            }
            catch
            {
            }
        }
    }
}
