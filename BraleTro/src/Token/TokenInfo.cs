/*
 * Plain data shapes for token information, token lists and token requests, with public properties
 * that JSON serialization can read and write.
 */
using System.Collections.Generic;

namespace BraleTro.Token
{
    /// <summary>
    /// Holds one token's driver, label, manufacturer, serial number and SHA-2 support flag.
    /// </summary>
    public class TkInfo
    {
        public string Driver { get; set; }
        public string Label { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public bool IsSupportSHA2 { get; set; }        
    }

    /// <summary>
    /// Lowercase property names here become the exact JSON keys when serialized with JsonConvert
    /// defaults.
    /// </summary>
    public class TkList
    {
        public string result { get; set; }
        public string message { get; set; }
        public List<TkInfo> token_info { get; set; }
    }

    /// <summary>
    /// Every field, including keyLength and destroyOldCert, is a string, so any number or flag is
    /// carried as text.
    /// </summary>
    public class TkRequest
    {
        public string type { get; set; }
        public string dll_list { get; set; }
        public string serial { get; set; }

        public string dllName { get; set; }
        public string serialNumber { get; set; }
        public string keyLength { get; set; }
        public string hash { get; set; }
        public string cert { get; set; }
        public string destroyOldCert { get; set; }
        public string soPIN { get; set; }
        public string userPIN { get; set; }

    }
}
