using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using RenlaLix;

namespace Example
{
    /// <summary>
    /// Does the host's part: each argument is one request, its keys separated by commas, e.g.
    /// "MSFT,2014-03-07". The provider names the cache file, the URL is downloaded into it, and the
    /// provider reads the day's values back.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IDataProvider provider = new YahooFinanceHistoricalDataDataProvider();
            string cache = Path.Combine(Path.GetTempPath(), "DataProviders");
            Directory.CreateDirectory(cache);
            using (WebClient client = new WebClient())
            {
                foreach (string request in args)
                {
                    IList<string> keys = request.Split(',').ToList();
                    string fileName = Path.Combine(cache, provider.GetDataKey(keys));
                    client.DownloadFile(provider.GetDataUrl(keys), fileName);
                    IDictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    int result = provider.GetDataFromFile(keys, values, fileName);
                    Console.WriteLine("{0}: {1}", request, result);
                    foreach (KeyValuePair<string, object> kvp in values)
                    {
                        Console.WriteLine("{0}={1}", kvp.Key, Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
