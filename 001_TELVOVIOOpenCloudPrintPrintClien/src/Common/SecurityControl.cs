using System.Configuration;
using TELVOVIO.OpenCloudPrint.Common.Utiles;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class SecurityControl
    {
        /// <summary>
        /// Print data sent encrypted ("dataType":"encrypt"): Base64 of its AES cipher text under the
        /// 16-character key of the PrintDataSecretKey setting.
        /// </summary>
        public static string DecryptPrintData(string cipherText)
        {
            return AESUtile.Decrypt(cipherText, ConfigurationManager.AppSettings["PrintDataSecretKey"]);
        }
    }
}
