/*
 * Identifiers for plugin functions. With no explicit values they number from 0 in declaration
 * order, so signCms is 0 and signPdfv2 is 18, and inserting a member renumbers every member after
 * it.
 */
namespace BraleTro
{
    enum functionId
    {
        signCms,
        signHash,
        setLicenseKey,
        checkPlugin,
        getVersion,
        getTokenInfo,
        getCertInfo,
        initToken,
        unlockToken,
        generateKey,
        importCert,
        generateCsrWithExistKey,
        generateCsrWithNewKey,
        changePIN,
        checkLoginToken,
        signXml,
        signPdf,
        importCertv2,
        signPdfv2
    };
}
