using System.Collections.Concurrent;
using System.Threading.Tasks;
using TELVOVIO.OpenCloudPrint.Model;

namespace TELVOVIO.OpenCloudPrint.Interfaces.Print
{
    /// <summary>
    /// The print queue of one printer: telegrams put on PrintQueue are handled by the loop that
    /// StartAsync starts.
    /// </summary>
    public interface IPrintWrapperService
    {
        ConcurrentQueue<TelegramContext> PrintQueue { get; set; }

        string PrinterName { get; set; }

        Task StartAsync();

        Task StopAsync();

        void TryGetPrinterStatus(string printer, string document, string clientId, string reponse);
    }
}
