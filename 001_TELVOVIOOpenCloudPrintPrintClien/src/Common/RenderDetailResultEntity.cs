namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// A document that failed, with the message for the user.
    /// </summary>
    public class RenderDetailResultEntity
    {
        public string documentId { get; set; }

        public string message { get; set; }
    }
}
