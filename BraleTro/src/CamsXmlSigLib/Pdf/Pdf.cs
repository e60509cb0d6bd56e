/*
 * Signs a PDF on a PKCS#11 token in two stages. First it opens the token signer on a worker task,
 * bounded by a timeout. Then iText reserves a fixed gap for the signature and hashes every byte
 * outside it. That hash goes into CMS authenticated attributes, which the token signs. The encoded
 * PKCS#7 is written into the reserved gap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.util;
using CamsXmlSigLib.Token;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Net.Pkcs11Interop.PDF;
using Org.BouncyCastle.X509;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace CamsXmlSigLib.Pdf
{
    public class Pdf
    {
        /// <summary>
        /// Room kept in the PDF for the PKCS#7 signature, in bytes.
        /// </summary>
        private const int SignatureSize = 8192;

        /// <summary>
        /// Returns the PDF with an adbe.pkcs7.detached SHA-256 signature made by the token key of the
        /// certificate. sigLocation "page,llx,lly,urx,ury" (points) shows the signature in that box;
        /// null or empty leaves it invisible. Throws TimeoutException when the PKCS#11 library does
        /// not open within pkcs11LibraryOpenTimeout seconds.
        /// </summary>
        public static byte[] Sign(string pkcs11Driver, string userPIN, string certBase64, byte[] pdf, string sigLocation, int pkcs11LibraryOpenTimeout)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(certBase64));
            Task<Pkcs11RsaSignature> opening = Task.Run(() => new TokenHandle().GetPkcs11Rsa(pkcs11Driver, userPIN, cert));
            // WhenAny finishes with whichever task ends first, so a token that is slow to open
            // loses to the delay, and this thread stops waiting for it.
            if (Task.WhenAny(opening, Task.Delay(TimeSpan.FromSeconds(pkcs11LibraryOpenTimeout))).Result != opening)
            {
                // The opening task keeps running after the timeout; if it later succeeds, its
                // signer is disposed here so the library and session are released.
                opening.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                throw new TimeoutException("PKCS#11 library did not open in " + pkcs11LibraryOpenTimeout + " s");
            }
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so callers still see messages such as CKR_PIN_INCORRECT.
            using (Pkcs11RsaSignature signature = opening.GetAwaiter().GetResult())
            {
                X509Certificate[] chain = { new X509CertificateParser().ReadCertificate(cert.RawData) };
                MemoryStream output = new MemoryStream();
                // Append mode (true) adds a new revision, so earlier content and signatures stay
                // byte-for-byte intact; '\0' keeps the file's PDF version.
                PdfStamper stamper = PdfStamper.CreateSignature(new PdfReader(pdf), output, '\0', null, true);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                if (!string.IsNullOrEmpty(sigLocation))
                {
                    // Fewer than five comma-separated numbers throws here. For example,
                    // "1,36,36,236,96" puts a 200 by 60 point box with its lower-left corner at
                    // (36,36) on page 1.
                    float[] box = sigLocation.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    appearance.SetVisibleSignature(new Rectangle(box[1], box[2], box[3], box[4]), (int)box[0], null);
                }
                appearance.SetCrypto(null, chain, null, null);
                appearance.CryptoDictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached) { Date = new PdfDate(appearance.SignDate) };
                // The gap is sized for hex text: two characters per byte plus the two angle
                // brackets, so 8192 bytes take 16386 characters.
                appearance.PreClose(new NullValueDictionary<PdfName, int>() { { PdfName.Contents, SignatureSize * 2 + 2 } });

                SHA256 sha256 = SHA256.Create();
                // RangeStream yields the document bytes before and after the reserved Contents
                // gap, which is exactly what the signature covers.
                byte[] hash = sha256.ComputeHash(appearance.RangeStream);
                PdfPkcs7 pkcs7 = new PdfPkcs7(null, chain, null, "SHA256", false);
                byte[] attributes = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, appearance.SignDate, null);
                // The token signs the digest of the authenticated attributes, which embed the
                // document hash, not the document hash itself.
                pkcs7.SetExternalDigest(signature.SignHashSHA256(sha256.ComputeHash(attributes)), null, "RSA");
                byte[] contents = new byte[SignatureSize];
                byte[] encoded = pkcs7.GetEncodedPkcs7(hash, appearance.SignDate);
                // Unused trailing bytes stay zero so the value fills the reserved gap exactly; an
                // encoding longer than 8192 bytes makes Array.Copy throw.
                Array.Copy(encoded, contents, encoded.Length);

                PdfDictionary update = new PdfDictionary();
                update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
                // Close writes the hex Contents into the gap and completes the output stream, so
                // output holds the finished file only after this call.
                appearance.Close(update);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Sign, for a certificate that the caller took from its PKCS#7 bundle.
        /// </summary>
        public static byte[] SignV2(string pkcs11Driver, string userPIN, string certBase64, byte[] pdf, string sigLocation, int pkcs11LibraryOpenTimeout)
        {
            // Runs the same steps as Sign and returns its result unchanged.
            return Sign(pkcs11Driver, userPIN, certBase64, pdf, sigLocation, pkcs11LibraryOpenTimeout);
        }
    }
}
