namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// Prints an HTML table: PrintTablePlus under its older name.
    /// </summary>
    public class PrintTable : PrintTablePlus
    {
    }
}
