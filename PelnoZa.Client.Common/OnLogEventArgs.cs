/*
 * Carries a log level and a message as string properties.
 */
namespace PelnoZa.Client.Common
{
    public class OnLogEventArgs
    {
        public string level { get; set; }
        public string message { get; set; }
    }
}
