using System;

namespace TELVOVIO.OpenCloudPrint.Model
{
    /// <summary>
    /// One telegram on a print queue, with the id of the connection that the reply goes to.
    /// </summary>
    public class TelegramContext
    {
        public string ClientId { get; set; }

        public string Telegram { get; set; }

        public DateTime RequestTime { get; set; } = DateTime.Now;

        public string TelegramId { get; set; } = Guid.NewGuid().ToString("N");

        public override string ToString()
        {
            return $"{TelegramId} {ClientId} {Telegram}";
        }
    }
}
