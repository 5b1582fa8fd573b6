namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// The status of a version-3 print job: Printing, PrintSuccessH and PrintFailureH are the
    /// print_job codes 1, 2 and 3; a partly failed job has a code of its own.
    /// </summary>
    public enum PrintJobStatus
    {
        Printing = 1,
        PrintSuccessH = 2,
        PrintFailureH = 3,
        PrintPartialError = 4
    }
}
