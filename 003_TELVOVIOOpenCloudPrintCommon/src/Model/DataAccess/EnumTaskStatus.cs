namespace TELVOVIO.OpenCloudPrint.Model.DataAccess
{
    /// <summary>
    /// The status codes of the print_job table: initial, printing, done and failed.
    /// </summary>
    public enum EnumTaskStatus
    {
        Initial = 0,
        Printing = 1,
        PrintSuccess = 2,
        PrintFail = 3
    }
}
