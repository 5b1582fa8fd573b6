namespace TELVOVIO.OpenCloudPrint.PrintClient.Print.exception
{
    /// <summary>
    /// Error codes thrown in PrintException, mapped by ErrorMessageProcess.
    /// </summary>
    public static class ReponseCode
    {
        /// <summary>
        /// The print queue gave no task.
        /// </summary>
        public const string JDE0000001 = "JDE0000001";

        /// <summary>
        /// A parameter is missing; its name is the argument.
        /// </summary>
        public const string JDE0000002 = "JDE0000002";

        /// <summary>
        /// The telegram is empty.
        /// </summary>
        public const string JDE0000003 = "JDE0000003";
    }
}
