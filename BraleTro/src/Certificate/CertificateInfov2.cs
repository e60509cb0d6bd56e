/*
 * Extends CertificateInfo with the subject and issuer distinguished names.
 */
namespace BraleTro.Certificate
{
    public class CertificateInfov2 : CertificateInfo
    {
        /// <summary>
        /// Only the base fields are set here, so subjectDN and issuerDN stay null until assigned
        /// afterwards.
        /// </summary>
        public CertificateInfov2(string serialNumber, string subjectCN, string issuerCN, string notAfter, string notBefore, string certBase64):base(serialNumber, subjectCN, issuerCN, notAfter, notBefore, certBase64)
        {
            
        }

        public string subjectDN { set; get; }
        public string issuerDN { set; get; }
    }
}
