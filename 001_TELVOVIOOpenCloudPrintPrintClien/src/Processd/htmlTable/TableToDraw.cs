namespace TELVOVIO.OpenCloudPrint.PrintClient.Processd.htmlTable
{
    /// <summary>
    /// Draws an HTML table: PrintTablePlus under its older name.
    /// </summary>
    public class TableToDraw : PrintTablePlus
    {
    }
}
