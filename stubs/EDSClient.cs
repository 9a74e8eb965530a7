// Stand-in for the maker's event service client (Melnotro.Sdk.DxpAppServer): PostEvents appends
// each event, one line each with its channel, to the file the EdsServiceUrl setting names.
using System.Collections.Generic;
using System.IO;

namespace Melnotro.Sdk.DxpAppServer
{
    public class EDSClient
    {
        private static readonly object FileLock = new object();

        public EDSClient(string url)
        {
            Url = url;
        }

        /// <summary>The path of the events file.</summary>
        public string Url { get; }

        public string SessionID { get; set; }

        public void PostEvents(string channel, List<string> events, int priority)
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Url));
                foreach (var item in events)
                {
                    File.AppendAllText(Url, channel + "\t" + item + "\n");
                }
            }
        }
    }
}
