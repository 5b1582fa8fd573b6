namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    /// <summary>
    /// A preview image, as Base64 data and/or as the path of a saved file.
    /// </summary>
    public class OutputPreviewDetailEntiy
    {
        public string imgdata { get; set; }

        public string imgpath { get; set; }

        public string message { get; set; }
    }
}
