/*
 * Plain holders for a login name and password pair, and for a log entry whose message and date are
 * both kept as strings.
 */
namespace GARRETRA.RemoteSign.Models
{
    public class AuthDatas
    {
        public string Loginname { get; set; }
        public string Password { get; set; }
    }
    public class LogItem
    {
        public string Message { get; set; }
        public string Date { get; set; }

        /// <summary>
        /// Starts both fields as empty strings rather than null.
        /// </summary>
        public LogItem()
        {
            Message = "";
            Date = "";
        }
        public LogItem(string Message, string Date)
        {
            this.Message = Message;
            this.Date = Date;
        }
    }
}
