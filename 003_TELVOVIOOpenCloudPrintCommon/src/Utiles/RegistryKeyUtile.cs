using Microsoft.Win32;

namespace TELVOVIO.OpenCloudPrint.Common.Utiles
{
    /// <summary>
    /// The machine's client UUID in the current user's registry.
    /// </summary>
    public static class RegistryKeyUtile
    {
        private const string KeyPath = "SOFTWARE\\TELVOVIO\\OpenCloudPrint";

        private const string UUIDName = "UUID";

        public static string GetUUID()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // A missing key or value gives an empty string, never null.
                return key?.GetValue(UUIDName)?.ToString() ?? string.Empty;
            }
        }

        public static void SetUUID(string uuid)
        {
            // CreateSubKey opens the key for writing, creating it when it is absent.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(UUIDName, uuid);
            }
        }
    }
}
