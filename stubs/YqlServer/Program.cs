// Stand-in for the retired historical data feed that the provider's URL names: it answers that
// URL from CSV files of daily quotes, so that the example can run without the real service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace YqlServer
{
    internal static class Program
    {
        // Usage: YqlServer.exe http://*:8089/ stubs/data
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on {0}, data in {1}", args[0], args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Match query = Regex.Match(context.Request.QueryString["q"] ?? "",
                    "symbol = \"(.*)\" and startDate = \"(.*)\" and endDate = \"(.*)\"");
                using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    writer.WriteStartElement("query");
                    writer.WriteStartElement("results");
                    if (query.Success)
                    {
                        WriteQuotes(writer, Path.Combine(args[1], query.Groups[1].Value + ".csv"), query.Groups[1].Value, query.Groups[2].Value, query.Groups[3].Value);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// Writes the days from startDate to endDate of a Date,Open,High,Low,Close,Volume,Adj Close
        /// file, newest first, each a quote whose first child is its Date.
        /// </summary>
        private static void WriteQuotes(XmlWriter writer, string fileName, string symbol, string startDate, string endDate)
        {
            if (!File.Exists(fileName))
            {
                return;
            }
            string[] columns = { "Date", "Open", "High", "Low", "Close", "Volume", "Adj_Close" };
            var days = File.ReadAllLines(fileName).Skip(1).Select(line => line.Split(','))
                .Where(day => string.CompareOrdinal(day[0], startDate) >= 0 && string.CompareOrdinal(day[0], endDate) <= 0)
                .OrderByDescending(day => day[0], StringComparer.Ordinal);
            foreach (string[] day in days)
            {
                writer.WriteStartElement("quote");
                writer.WriteAttributeString("Symbol", symbol);
                for (int i = 0; i < columns.Length; i++)
                {
                    writer.WriteElementString(columns[i], day[i]);
                }
                writer.WriteEndElement();
            }
        }
    }
}
