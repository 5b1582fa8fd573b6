using System.Collections.Generic;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// Icon sets of the image element: icon key → image (Base64 or URL). No icon set comes with
    /// this program, so the sets are empty and an image's content is drawn as it is.
    /// </summary>
    public static class SfIcons
    {
        public static readonly Dictionary<string, string> CodAmountDict = new Dictionary<string, string>();

        public static readonly Dictionary<string, string> AbFlagDict = new Dictionary<string, string>();

        public static readonly Dictionary<string, string> PrintIconDict = new Dictionary<string, string>();

        public static readonly Dictionary<string, string> XbFlagDict = new Dictionary<string, string>();
    }
}
