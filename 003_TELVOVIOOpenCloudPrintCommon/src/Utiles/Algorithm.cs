namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    /// <summary>
    /// Signature algorithms of the gateway's authorization header.
    /// </summary>
    public enum Algorithm
    {
        hmac_sha1,
        md5_salt
    }
}
