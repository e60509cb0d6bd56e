using System;
using BraleTro;

namespace Example
{
    /// <summary>
    /// Does the agent's part: the page's domain comes from the first argument, each line of standard
    /// input is one request for CamsHandle.Handle, and each answer is written on a line of its own.
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            CamsHandle.domain = args.Length > 0 ? args[0] : "";
            String line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(CamsHandle.Handle(line));
            }
        }
    }
}
