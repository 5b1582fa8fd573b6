namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.exception
{
    /// <summary>
    /// What the replies say about an error.
    /// </summary>
    public class ErrorMessageEntity
    {
        /// <summary>
        /// The message shown to the user.
        /// </summary>
        public string RspToUserMsg { get; set; }

        /// <summary>
        /// The status of the V1/V2 reply.
        /// </summary>
        public string ReturnErrorCode { get; set; }

        /// <summary>
        /// The code of the V3 reply.
        /// </summary>
        public string ReturnErrorCodeV3 { get; set; }

        /// <summary>
        /// The message of the V3 reply.
        /// </summary>
        public string PrintErrorMessage { get; set; }
    }
}
