/*
 * Holds the reply to one command, which the tray application serializes to JSON for the browser.
 */
namespace IFSAurenaAgent
{
    public class AgentResponse
    {
        public string method { get; set; }
        public object value { get; set; }
        public string status { get; set; }
        public string version { get; set; }
        public string guid { get; set; }
    }
}
