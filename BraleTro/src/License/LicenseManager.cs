/*
 * Validates a Base64-encoded XML license key with an embedded signature against a domain and the
 * current date. SetLicense does the work, and SetLicenseKey only forwards to it. It decodes the
 * key, checks the XML signature with Verify, extracts the signing certificate with GetCertificate,
 * compares that certificate's thumbprint to a fixed constant and checks the signature again
 * against that certificate with VerifySignedBy. Only after these checks does it read the CAMS
 * domain list and the NgayBatDau/NgayKetThuc dates through GetValueByTagName. It returns a bool
 * plus a message, and logs the domain, date and success outcomes through Utils.LOG.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace BraleTro.License
{
    public class LicenseManager
    {
        /// <summary>
        /// Kept in lowercase hex, because SetLicense lowercases the certificate thumbprint before
        /// comparing it to this value.
        /// </summary>
        private static readonly string CertLicenseThumbprint = "1b6389d0f42b1065d4c36811e6129c314d78d669";
        private static readonly string IssuerCA = "NORVOVAN Certification Authority";
        private static readonly string SubjectCN = "NORVOVAN SOFTWARE - NORVOVAN CA - TEST SIGN";
        /// <summary>
        /// When both date tags equal this value after trimming, SetLicense skips the date window
        /// check entirely, so the license has no expiry.
        /// </summary>
        private static readonly string TIME_FOREVER = "00:00:00";
        public static bool LicenseStatus = false;
        public static bool SetLicenseKey(string licenseKey, out string message, string domain)
        {
            return SetLicense(licenseKey, out message, domain);
        }

        /// <summary>
        /// Returns the inner XML of the element named tag only when exactly one element with that
        /// tag exists. Zero or several matches give null. So does null or empty input, or XML that
        /// fails to parse, because that exception is caught and dropped.
        /// </summary>
        public static string GetValueByTagName(string data, string tag)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(tag))
            {
                return null;
            }
            XmlDocument doc = new XmlDocument();
            XmlNodeList xmlNodeList;
            string result = null;
            try
            {
                doc.LoadXml(data);
                xmlNodeList = doc.GetElementsByTagName(tag);

                if (xmlNodeList.Count == 1)
                {
                    result = xmlNodeList.Item(0).InnerXml;
                }
            }
            catch (Exception ex)
            {

            }
            return result;
        }

        private static DateTime ConverStringToDate(string source)
        {
            // Keeps only the text before the first space, dropping any time part. It then reads
            // the slash-separated fields in month/day/year order, so the first field is the month.
            // Non-numeric or missing fields throw.
            string[] strDate = (source.Split(' '))[0].Split('/');

            //MM/dd/yyyy
            int month = int.Parse(strDate[0]);
            int day = int.Parse(strDate[1]);
            int year = int.Parse(strDate[2]);

            return new DateTime(year, month, day);
        }

        /// <summary>
        /// An empty key returns false with an empty message. Exceptions, such as bad Base64 or
        /// unparsable XML, put their text in message. A thumbprint or signer mismatch reaches the
        /// final return false with message still empty.
        /// </summary>
        public static bool SetLicense(string licenseKey, out string message, string domain)
        {
            message = "";

            try
            {
                if (string.IsNullOrEmpty(licenseKey))
                {
                    return false;
                }

                byte[] data = Convert.FromBase64String(licenseKey);
                if (Verify(data))
                {
                    X509Certificate2 cert = GetCertificate(data);
                    if (cert != null)
                    {
                        // The signature must both verify with its own key info and verify against
                        // this exact certificate. A different certificate whose embedded signature
                        // still checks out therefore fails here.
                        if (cert.Thumbprint.ToLower().Equals(CertLicenseThumbprint) && VerifySignedBy(data, cert))
                        {
                            string licenseContent = Encoding.Default.GetString(data);

                            /**
                             * bắt đầu kiểm tra các trường thông tin trong nội dùng license
                             */

                            string m_CAMS = GetValueByTagName(licenseContent, "CAMS");
                            // A missing CAMS tag means no domain matches, "*" matches every
                            // domain, and any other value is treated as a comma-separated list of
                            // allowed entries.
                            bool isCorrespond = true;
                            if (m_CAMS != null && !m_CAMS.Equals("*"))
                            {
                                isCorrespond = false;
                                foreach (string s in m_CAMS.Split(','))
                                {
                                    if (s.Equals(domain))
                                    {
                                        isCorrespond = true;
                                        break;
                                    }
                                    else if (domain.Contains(s))
                                    {
                                        // For an entry that is only part of the domain, the last
                                        // occurrence must sit at the start or after '.' or '/',
                                        // and be followed by nothing or a single '/'. With entry
                                        // "ab.cd", "x.ab.cd" and "ab.cd/" match, while "xab.cd"
                                        // fails the boundary test.
                                        int idxCams = domain.LastIndexOf(s);
                                        string ext = domain.Substring(idxCams + s.Length, domain.Length - idxCams - s.Length);
                                        bool atBoundary = idxCams == 0 || domain[idxCams - 1] == '.' || domain[idxCams - 1] == '/';
                                        if (atBoundary && (string.IsNullOrEmpty(ext) || ext.Equals("/")))
                                        {
                                            isCorrespond = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (m_CAMS != null)
                            {
                                isCorrespond = true; //bản quyền cho tất cả các tên miền
                            }
                            else
                            {
                                isCorrespond = false;
                            }

                            if (!isCorrespond)
                            {
                                message = "The license not correspond";
                                Utils.LOG("License.SetLicenseKey", message);
                                return false;
                            }

                            string ngayBatDau = GetValueByTagName(licenseContent, "NgayBatDau");
                            string ngayKetThuc = GetValueByTagName(licenseContent, "NgayKetThuc");
                            // Dates are checked only unless both tags are the forever marker. One
                            // marker paired with a real date still sends both values through
                            // ConverStringToDate.
                            if (!(ngayBatDau.Trim().Equals(TIME_FOREVER) && ngayKetThuc.Trim().Equals(TIME_FOREVER)))//nếu thời gian cấp key trong khoảng
                            {
                                DateTime m_StartDate, m_EndDate;

                                m_StartDate = ConverStringToDate(ngayBatDau);
                                m_EndDate = ConverStringToDate(ngayKetThuc);
                                // The window includes the time of day on both ends, because both
                                // parsed dates fall at midnight and are compared with
                                // DateTime.Now.
                                if (m_StartDate > DateTime.Now || m_EndDate < DateTime.Now)
                                {
                                    message = "The license has expired or not yet valid";
                                    Utils.LOG("License.SetLicenseKey", message);
                                    return false;
                                }
                            }

                            //nếu như qua khỏi hết các check để đạt được license giá trị
                            message = "Set license success";
                            Utils.LOG("License.SetLicenseKey", message);
                            return true;
                        }
                    }
                    else
                    {
                        message = "The license invalid"; //Verification failed
                    }
                }
                else
                {
                    message = "The license invalid"; //Verification failed
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Checks the first Signature element using only the key information carried inside the
        /// document. It does not say who signed it, which is why SetLicense also calls
        /// VerifySignedBy. A null input or a document with no Signature element returns false.
        /// </summary>
        public static bool Verify(byte[] signedData)
        {
            if (signedData == null)
            {
                return false;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(signedData));

            SignedXml signed = new SignedXml(doc);

            XmlNodeList xnl = doc.GetElementsByTagName("Signature");
            if (xnl == null || xnl.Count == 0)
            {
                return false;
            }
            signed.LoadXml((XmlElement)xnl[0]);
            return signed.CheckSignature();
        }

        /// <summary>
        /// The true argument makes CheckSignature verify the signature with the certificate's
        /// public key alone, without validating the certificate chain.
        /// </summary>
        private static bool VerifySignedBy(byte[] signedData, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(signedData));
            XmlNodeList xnl = doc.GetElementsByTagName("Signature");
            if (xnl == null || xnl.Count == 0)
            {
                return false;
            }
            SignedXml signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)xnl[0]);
            return signed.CheckSignature(cert, true);
        }

        /// <summary>
        /// Reads the signer certificate from the X509Certificate element, which must occur exactly
        /// once. It returns null for null data, a missing or repeated element, bad Base64 or bad
        /// XML, since every exception is caught.
        /// </summary>
        public static X509Certificate2 GetCertificate(byte[] data)
        {
            if (data == null) return null;
            X509Certificate2 x509Certificate2 = null;

            XmlDocument doc = new XmlDocument();
            XmlNodeList xmlNodeList;
            string strX509Certificate2 = null;
            try
            {
                doc.LoadXml(Encoding.Default.GetString(data));
                xmlNodeList = doc.GetElementsByTagName("X509Certificate");

                if(xmlNodeList.Count == 1)
                {
                    strX509Certificate2 = xmlNodeList.Item(0).InnerXml;
                }

                if (strX509Certificate2 != null)
                {
                    x509Certificate2 = new X509Certificate2(Convert.FromBase64String(strX509Certificate2));
                }
            }
            catch (Exception ex)
            {
            }

            return x509Certificate2;
        }
    }
}
