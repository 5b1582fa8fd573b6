namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// The telegram version recorded with a job.
    /// </summary>
    public enum TelegramVersion
    {
        V3 = 3
    }
}
