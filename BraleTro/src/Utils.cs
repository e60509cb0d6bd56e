/*
 * Shared helpers for logging to a file, building JSON replies and reading small settings files.
 * These files live in a folder under the user's roaming application data. Logging and file writes
 * swallow their own errors, so callers are never interrupted by a logging failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace BraleTro
{
    /// <summary>
    /// Reply shape serialized by CreateJsonResult; properties left null are dropped from the JSON.
    /// </summary>
    public class Response
    {
        public Response(int code,
            String desc,
            String data = null,
            String type = null,
            String serial = null)
        {
            this.code = code;
            this.data = data;
            this.type = type;
            this.desc = desc;
            this.serial = serial;
        }

        public int code { get; set; }
        public String data { get; set; }
        public String type { get; set; }
        public String desc { get; set; }
        public String serial { get; set; }
    }
    
    public class Utils
    {
        private const String LOG_FOLDER = "\\NORVOVAN-CAMS Plugin";
        /// <summary>
        /// Log folder path; LOG and OSVersion create the folder on demand.
        /// </summary>
        private static String pathLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LOG_FOLDER;
        /// <summary>
        /// The dd-MM-yyyy file name is fixed when the class is first used, so a process running
        /// past midnight keeps writing to the first day's file.
        /// </summary>
        private static String pathLogFile = Path.Combine(pathLogFolder, DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

        /// <summary>
        /// Replaces os.txt with the trimmed version text; deleting first makes the append below a
        /// full overwrite.
        /// </summary>
        public static void OSVersion(String version)
        {
            try
            {
                if (!System.IO.Directory.Exists(pathLogFolder))
                {
                    System.IO.Directory.CreateDirectory(pathLogFolder);
                }

                var osPath = Path.Combine(pathLogFolder, "os.txt");
                if (File.Exists(osPath))
                {
                    File.Delete(osPath);
                }

                File.AppendAllText(osPath, version.Trim());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one tab-separated line: local time, the bracketed function name, then the
        /// message.
        /// </summary>
        public static void LOG(String funcName, string log)
        {
            try
            {
                if (!System.IO.Directory.Exists(pathLogFolder))
                {
                    System.IO.Directory.CreateDirectory(pathLogFolder);
                }

                String text = DateTime.Now.ToString() + "\t[" + funcName + "]\t" + log;
                System.IO.File.AppendAllText(pathLogFile, text + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: CreateJsonResult(-1, "Can not parse json") gives {"code":-1,"desc":"Can not
        /// parse json"}, since null fields are omitted. Returns null if serialization throws.
        /// </summary>
        public static String CreateJsonResult(int code, string desc, string data = null, string type = null, string serial = null)
        {
            Response response = new Response(code, desc, data, type, serial);
            try
            {
                return JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
            }
            catch (Exception e)
            {
                LOG("Utils.CreateJsonResult", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Each element is cast to string in array order; a non-null array always yields a list,
        /// possibly empty.
        /// </summary>
        public static List<string> JArrayToArray(JArray jArr)
        {
            List<string> lstParam = new List<string>();
            foreach (var child in jArr.Children())
            {
                var param = (string)child;
                lstParam.Add(param);
            }
            return lstParam;
        }

        /// <summary>
        /// Case-insensitive substring test of dllName against the whole of dll-support-sha2.txt, so
        /// a partial name inside a longer one also matches. If the file cannot be read, the error
        /// is logged and true is returned.
        /// </summary>
        public static bool IsSupportSHA256(string dllName)
        {
            try
            {
                var line = System.IO.File.ReadAllText(Path.Combine(pathLogFolder, "dll-support-sha2.txt"));
                return line.ToLower().Contains(dllName.ToLower());
            }
            catch (Exception ex)
            {
                LOG("IsSupportSHA256", ex.Message);
            }
            return true;
        }
    }
}
