namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// The status of a failed job: the print_job code 3.
    /// </summary>
    public enum JDCloudPrintJobStatus
    {
        Failed = 3
    }
}
