/*
 * Plain data holders for certificate details, with every value kept as a string. CertificateInfov2
 * adds distinguished-name fields to the common-name based base class.
 */
namespace BraleTro.Certificate
{
    public class CertificateInfo
    {
        /// <summary>
        /// Copies the six values as given. Nothing is parsed or checked, so the notAfter and
        /// notBefore strings keep whatever date format the caller used.
        /// </summary>
        public CertificateInfo(string serialNumber, string subjectCN, string issuerCN, string notAfter, string notBefore, string certBase64)
        {
            this.serialNumber = serialNumber;
            this.subjectCN = subjectCN;
            this.issuerCN = issuerCN;
            this.notAfter = notAfter;
            this.notBefore = notBefore;
            this.certBase64 = certBase64;
        }
        /// <summary>
        /// Holds the whole certificate encoded as Base64, next to its summary fields.
        /// </summary>
        public string certBase64 { set; get; }
        public string serialNumber { set; get; }
        public string subjectCN { set; get; }
        public string issuerCN { set; get; }
        public string notAfter { set; get; }
        public string notBefore { set; get; }
    }
}
