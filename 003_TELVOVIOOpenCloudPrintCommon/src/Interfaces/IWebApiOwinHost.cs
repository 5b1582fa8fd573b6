using System.Threading.Tasks;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    /// <summary>
    /// The program's HTTP host (Web API).
    /// </summary>
    public interface IWebApiOwinHost
    {
        Task<bool> StartOwinHostAsync();

        Task StopOwinHostAsync();

        Task RunClientGetAsync();

        Task RunClientPostAsync();
    }
}
