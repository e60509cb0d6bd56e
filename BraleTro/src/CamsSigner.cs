/*
 * Handles the set-license request (function 2) from CamsHandle. It passes the first argument and
 * the current CamsHandle.domain to LicenseManager. On success it opens the CamsHandle license gate
 * for that domain.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using BraleTro.License;

namespace BraleTro
{
    public class CamsSigner
    {
        /// <summary>
        /// Returns a JSON result; the message from LicenseManager is passed back on both failure
        /// and success.
        /// </summary>
        public static string SetLicenseKey(JArray jArray)
        {
            var parameters = Utils.JArrayToArray(jArray);
            // An empty args array fails before LicenseManager is called.
            if (parameters == null || parameters.Count < 1)
            {
                return Utils.CreateJsonResult(CamsHandle.RESULT_FAILED, "Failed to set license key");
            }

            var licensekey = parameters[0];
            String resultMessage = "";
            var dm = CamsHandle.domain;
            Utils.LOG("SetLicenseKey", dm);
            if (!LicenseManager.SetLicenseKey(licensekey, out resultMessage, dm))
            {
                return Utils.CreateJsonResult(CamsHandle.RESULT_FAILED, resultMessage);
            }
            // The global flag is set even when dm is null. A null domain is never added to the
            // list, so Handle's gate still rejects requests with a null domain.
            CamsHandle.IsLicenseChecked = true;
            if (dm != null && !CamsHandle.DomainLicensChecked.Contains(dm))
            {
                CamsHandle.DomainLicensChecked.Add(dm);
            }           
            return Utils.CreateJsonResult(CamsHandle.RESULT_SUCCESS, resultMessage);
        }
    }
}
