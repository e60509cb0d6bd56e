/*
 * Status and selector enums for token operations. The explicit numbers are codes reported to
 * callers, so changing them changes what callers receive.
 */
namespace BraleTro.Token
{
    #region "Token function"
    public enum TK_REQUEST_TYPE
    {
        TOKEN_INFO,
        GENERATE_KEY,
        GENERATE_CSR,
        IMPORT_CERT,
        INIT_TOKEN,
        UNLOCK_TOKEN
    }

    public enum TOKEN_RESULT
    {
        tkInvalidParameters = 0,//0
        tkSuccess = 1,//1
        tkFailed = -1,//-1
        tkPinInvalid = 2,//2
        tkUserCancel = 3//3
    };

    public enum TOKEN_PIN
    {
        SO, USER
    }

    /// <summary>
    /// These numbers overlap with TOKEN_RESULT: 1 is success in both, but 0 means login failure
    /// here and invalid parameters there.
    /// </summary>
    public enum CHECK_TOKEN
    {
        tkNotFound = -1,//-1
        tkLoginFailed = 0,//0
        tkSuccess = 1,//1
        tkTokenFull = 2,
        tkTokenErr = 3
    }
    #endregion
}
