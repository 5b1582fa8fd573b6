namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// One template kept in the local template cache.
    /// </summary>
    public class TemplateCacheEntity
    {
        public string templateCode { get; set; }

        public string templateVersion { get; set; }

        public string templateContent { get; set; }

        public string customTemplateContent { get; set; }

        /// <summary>
        /// Unix time in seconds when the template was fetched.
        /// </summary>
        public long cacheTime { get; set; }
    }
}
