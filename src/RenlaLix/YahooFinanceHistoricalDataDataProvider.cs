/*
 * Turns a stock symbol and an optional date into a cache file name and a download URL for daily
 * price history, then reads one day's prices and the preceding trading day's prices from the
 * downloaded XML. GetDataKey normalizes the requested date and widens the static StartDate/EndDate
 * window, and GetDataUrl puts that window into the query, so GetDataKey should run first for each
 * key list. GetDataFromFile finds the requested day's quote, converts its fields through
 * ColumnTypes, and adds previous-day columns and change figures. The date window is static and
 * shared by every instance.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace RenlaLix
{
    public class YahooFinanceHistoricalDataDataProvider : IDataProvider
    {
        /// <summary>
        /// Steps back to the most recent weekday before d. Monday goes back 3 days and Sunday 2
        /// days, both to Friday, and every other day goes back one, so Saturday gives Friday and
        /// Tuesday gives Monday. Holidays are not considered.
        /// </summary>
        internal static DateTime GetLastTradeDate(DateTime d)
        {

            switch (d.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    {
                        return d.AddDays(-3.0);
                    }

                case DayOfWeek.Sunday:
                    {
                        return d.AddDays(-2.0);
                    }

                default:
                    {
                        return d.AddDays(-1.0);
                    }
            }
        }

        /// <summary>
        /// Returns the 10 characters after the last &lt;Date&gt; tag, which is the yyyy-MM-dd text
        /// of the last quote in the file. Callers treat this as the oldest date, so the file is
        /// read as listed newest first. Returns null when the text has no &lt;Date&gt; tag.
        /// </summary>
        internal static string GetStartDateFromXML(string text)
        {
            int index;
            string tag = "<Date>";
            index = text.LastIndexOf(tag, StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            return text.Substring(checked(index + tag.Length), 10);
        }

        /// <summary>
        /// Works like GetStartDateFromXML but takes the first &lt;Date&gt; tag, which is the newest
        /// date under that newest-first order.
        /// </summary>
        internal static string GetEndDateFromXML(string text)
        {
            int index;
            string tag = "<Date>";
            index = text.IndexOf(tag, StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            return text.Substring(checked(index + tag.Length), 10);
        }

        /// <summary>
        /// keys[0] is the symbol and keys[1] is an optional date. A missing or empty date, or "0",
        /// means the latest trading day. When no symbol is given, the method returns null and
        /// leaves the date window unchanged.
        /// </summary>
        public string GetDataKey(IList<string> keys)
        {
            double oaDate;
            DateTime date;
            if (((keys == null) || (keys.Count == 0)) || (string.IsNullOrEmpty(keys[0]) == true))
            {
                return null;
            }
            if (((keys.Count != 1) && (string.IsNullOrEmpty(keys[1]) == false)) && (StringType.StrCmp(keys[1], "0", false) != 0))
            {
                // A date written as yyyy-MM-dd is kept as written. Otherwise an OLE Automation
                // number is converted, and anything else falls back to the trading day before
                // yesterday. Only these fallback cases rewrite keys[1] in yyyy-MM-dd form, so
                // later uses of the same list in GetDataUrl and ParseYqlData see a date they can
                // match.
                if (DateTime.TryParseExact(keys[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out date) == false)
                {
                    if (double.TryParse(keys[1], NumberStyles.Float, CultureInfo.InvariantCulture, out oaDate) == true)
                    {
                        date = DateTime.FromOADate(oaDate);
                    }
                    else
                    {
                        date = GetLastTradeDate(DateAndTime.Now.AddDays(-1.0));
                    }
                    keys[1] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // No date was requested, so the target is the last trading day before today.
                date = GetLastTradeDate(DateAndTime.Now);
            }
            // EndDate is only ever moved later. It moves only when keys has a second entry, even
            // if that entry is empty or "0".
            if (DateTime.Compare(EndDate, date) < 0)
            {
                if (keys.Count > 1)
                {
                    EndDate = date;
                }
            }
            // StartDate is kept at least four days before the target so the download also holds
            // the preceding trading day across a weekend. For a Monday, four days back is the
            // Thursday, which covers the Friday before.
            if (DateTime.Compare(StartDate, date.AddDays(-4.0)) > 0)
            {
                StartDate = date.AddDays(-4.0);
            }
            // The cache file name depends only on the symbol, so every date for one symbol shares
            // one file.
            return keys[0] + ".xml";
        }

        /// <summary>
        /// Builds the query URL from the shared date window, and returns null for a missing symbol.
        /// When no date is requested, the end of the range is the last trading day before today
        /// rather than EndDate.
        /// </summary>
        public string GetDataUrl(IList<string> keys)
        {
            string urlFormat;
            string endDate;
            string startDate = StartDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (((keys == null) || (keys.Count == 0)) || (string.IsNullOrEmpty(keys[0]) == true))
            {
                return null;
            }
            if (((keys.Count != 1) && (string.IsNullOrEmpty(keys[1]) == false)) && (StringType.StrCmp(keys[1], "0", false) != 0))
            {
                endDate = EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                endDate = GetLastTradeDate(DateAndTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            // The template takes, in order, the symbol, the start date and the end date. The
            // symbol sits inside encoded quotes, so quote characters are stripped from it before
            // EscapeDataString encodes it.
            urlFormat = "http://query.yahooapis.com/v1/public/yql?q=select%20*%20from%20yahoo.finance.historicaldata%20where%20symbol%20%3D%20%22{0}%22%20and%20startDate%20%3D%20%22{1}%22%20and%20endDate%20%3D%20%22{2}%22&env=store%3A%2F%2Fdatatables.org%2Falltableswithkeys";
            return string.Format(CultureInfo.InvariantCulture, urlFormat, Uri.EscapeDataString(keys[0].Replace("\"", "")), startDate, endDate);
        }

        /// <summary>
        /// Fills values from the quote whose Date matches the request, and prevValues from the
        /// quote that follows it in the file, which is the preceding trading day. Returns 0 on
        /// success and -1 or -10 otherwise. Dates are compared as yyyy-MM-dd strings with a binary
        /// comparison, which orders them by date because the format has a fixed width.
        /// </summary>
        private static int ParseYqlData(IList<string> keys, IDictionary<string, object> values, string fileName, IDictionary<string, object> prevValues)
        {
            string dateTag;
            int index;
            string startDate;
            string xml;
            xml = File.ReadAllText(fileName);
            // When no date is requested, the target is the newest quote in the file.
            if (((keys.Count == 1) || (string.IsNullOrEmpty(keys[1]) == true)) || (StringType.StrCmp(keys[1], "0", false) == 0))
            {
                dateTag = string.Format(CultureInfo.InvariantCulture, "<Date>{0}</Date>", GetEndDateFromXML(xml));
            }
            else
            {
                dateTag = string.Format(CultureInfo.InvariantCulture, "<Date>{0}</Date>", keys[1]);
            }
            index = xml.IndexOf(dateTag, StringComparison.Ordinal);
            // The requested date is not in the file. No dates at all gives -1. A date older than
            // the file's oldest gives -10. A date within the file's range gives -1, and a date
            // later than EndDate also gives -1. A date newer than the file but not past EndDate
            // gives -10.
            if (index < 0)
            {
                startDate = GetStartDateFromXML(xml);
                string endDate = GetEndDateFromXML(xml);
                if (string.IsNullOrEmpty(startDate) == true)
                {
                    return -1;
                }
                if (StringType.StrCmp(keys[1], startDate, false) < 0)
                {
                    return -10;
                }
                if (StringType.StrCmp(keys[1], endDate, false) <= 0)
                {
                    return -1;
                }
                if (StringType.StrCmp(keys[1], EndDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false) > 0)
                {
                    return -1;
                }
                return -10;
            }
            // Backs up from the <Date> tag to the nearest '<' before it, which is the enclosing
            // quote's start tag when Date is its first child. The text is then cut through the
            // next </quote>, so GetValues parses a single quote on its own.
            index = (xml.Substring(0, index)).LastIndexOf('<');
            string quote = xml.Substring(index, checked(xml.IndexOf("</quote>", index, StringComparison.Ordinal) - index + "</quote>".Length));
            GetValues(quote, values);
            // The next quote element holds the previous trading day under the newest-first order.
            // If there is none, values stay filled but -10 is returned, and the caller then adds
            // no synonyms and no previous-day columns.
            index = xml.IndexOf("<quote ", checked(index + 1), StringComparison.Ordinal);
            if (index < 0)
            {
                return -10;
            }
            quote = xml.Substring(index, checked(xml.IndexOf("</quote>", index, StringComparison.Ordinal) - index + "</quote>".Length));
            GetValues(quote, prevValues);
            return 0;
        }

        /// <summary>
        /// Returns -1 for a missing symbol, a null values dictionary or an empty file name. Any
        /// nonzero code from ParseYqlData is passed through. Returns 0 once values holds the day's
        /// columns.
        /// </summary>
        public int GetDataFromFile(IList<string> keys, IDictionary<string, object> values, string fileName)
        {
            if (((keys == null) || (keys.Count == 0)) || (string.IsNullOrEmpty(keys[0]) == true))
            {
                return -1;
            }
            if (values == null)
            {
                return -1;
            }
            if (string.IsNullOrEmpty(fileName) == true)
            {
                return -1;
            }
            try
            {
                // Case-insensitive like the static maps, so element names match the PrevColumns
                // keys whatever their case.
                IDictionary<string, object> prevValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                int result = ParseYqlData(keys, values, fileName, prevValues);
                if (result != 0)
                {
                    return result;
                }
                // Copies rather than moves: Adj_Close stays, and AdjClose is added with the same
                // value.
                if (values.Count > 0)
                {
                    foreach (KeyValuePair<string, string> kvp in ColumnSynonyms)
                    {
                        if (values.ContainsKey(kvp.Key) == true)
                        {
                            values[kvp.Value] = values[kvp.Key];
                        }
                    }
                }
                if (prevValues.Count > 0)
                {
                    // Previous-day fields go into the same values dictionary under Prev names, so
                    // for example Close becomes PrevClose.
                    foreach (KeyValuePair<string, string> kvp in PrevColumns)
                    {
                        if (prevValues.ContainsKey(kvp.Key) == true)
                        {
                            values[kvp.Value] = prevValues[kvp.Key];
                        }
                    }
                    // Computed only when both closes were parsed as doubles and the previous close
                    // is nonzero. A Close of 105 and a PrevClose of 100 give a Change of 5 and a
                    // ChangeInPercent of 0.05, which is a fraction rather than a percentage.
                    if ((((((values.ContainsKey("Close") == true) && (values.ContainsKey("PrevClose") == true)) && ((values["Close"] is double) == true)) && ((values["PrevClose"] is double) == true)) && (Conversions.ToDouble(values["PrevClose"]) != 0.0)) == true)
                    {
                        values["Change"] = (Conversions.ToDouble(values["Close"]) - Conversions.ToDouble(values["PrevClose"]));
                        values["ChangeInPercent"] = (Conversions.ToDouble(values["Close"]) / Conversions.ToDouble(values["PrevClose"])) - 1.0;
                    }
                    // Same calculation on the adjusted closes, using the AdjClose synonym added
                    // above.
                    if ((((((values.ContainsKey("AdjClose") == true) && (values.ContainsKey("PrevAdjClose") == true)) && ((values["AdjClose"] is double) == true)) && ((values["PrevAdjClose"] is double) == true)) && (Conversions.ToDouble(values["PrevAdjClose"]) != 0.0)) == true)
                    {
                        values["AdjChange"] = (Conversions.ToDouble(values["AdjClose"]) - Conversions.ToDouble(values["PrevAdjClose"]));
                        values["AdjChangeInPercent"] = (Conversions.ToDouble(values["AdjClose"]) / Conversions.ToDouble(values["PrevAdjClose"])) - 1.0;
                    }
                }
                return 0;
            }
            catch (FileNotFoundException ex)
            {
                // File errors of these kinds are reported as -1. SetProjectError followed by
                // ClearProjectError records and then clears the Visual Basic error state, so the
                // exception goes no further.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (DirectoryNotFoundException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (IOException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (InvalidOperationException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (NotSupportedException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return -1;
            }
        }

        /// <summary>
        /// Converts one element's text according to its kind in ColumnTypes and stores it under the
        /// element name. Names not in ColumnTypes are ignored, so only the known price columns
        /// reach values.
        /// </summary>
        private static void AddValue(IDictionary<string, object> values, string name, string value)
        {
            object tmp = null;
            string type = null;
            try
            {
                if (ColumnTypes.TryGetValue(name, out type) == true)
                {
                    if (value != null)
                    {
                        if (StringType.StrCmp(type, "String", false) == 0)
                        {
                            tmp = value;
                        }
                        else if (StringType.StrCmp(type, "Integer", false) == 0)
                        {
                            tmp = XmlConvert.ToInt64(value);
                        }
                        else if (StringType.StrCmp(type, "Double", false) == 0)
                        {
                            tmp = XmlConvert.ToDouble(value);
                        }
                        else if (StringType.StrCmp(type, "Percent", false) == 0)
                        {
                            // Percent text such as "5%" becomes 0.05.
                            tmp = XmlConvert.ToDouble(value.Replace("%", "")) / 100.0;
                        }
                        else if (StringType.StrCmp(type, "DateTime", false) == 0)
                        {
                            // XmlConvert.ToDateTime with a format accepts only that pattern. Any
                            // other text raises FormatException, which stores null.
                            tmp = XmlConvert.ToDateTime(value, "M/d/yyyy");
                        }
                        else if (StringType.StrCmp(type, "DateTimeSQL", false) == 0)
                        {
                            tmp = XmlConvert.ToDateTime(value, "yyyy-MM-dd");
                        }
                        else if (StringType.StrCmp(type, "TimeSpan", false) == 0)
                        {
                            // Keeps only the time of day, placed on DateTime.MinValue, so the
                            // result carries a time but no meaningful date.
                            tmp = DateTime.MinValue.Add(XmlConvert.ToDateTime(value, "h:mmtt").TimeOfDay);
                        }
                        else
                        {
                            tmp = value;
                        }
                    }
                    else if (StringType.StrCmp(type, "String", false) == 0)
                    {
                        // An empty element gives an empty string for text columns and null for
                        // every other kind.
                        tmp = string.Empty;
                    }
                    else
                    {
                        tmp = null;
                    }
                    values[name] = tmp;
                }
            }
            catch (NullReferenceException ex)
            {
                // A value that fails to convert is stored as null instead of stopping the rest of
                // the quote.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                values[name] = null;
            }
            catch (ArgumentNullException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                values[name] = null;
            }
            catch (FormatException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                values[name] = null;
            }
            catch (OverflowException ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                values[name] = null;
            }
        }

        /// <summary>
        /// Parses an XML fragment held in a string. Closing the XmlTextReader also closes the
        /// StringReader it reads from, so the StringReader is closed directly only when the
        /// XmlTextReader was never created.
        /// </summary>
        private static void GetValues(string text, IDictionary<string, object> values)
        {
            XmlTextReader xtr = null;
            StringReader sr = null;
            try
            {
                sr = new StringReader(text);
                xtr = new XmlTextReader(sr);
                // A DOCTYPE in the fragment then raises XmlException instead of being processed.
                xtr.DtdProcessing = DtdProcessing.Prohibit;
                GetValues(xtr, values);
            }
            finally
            {
                if (xtr != null)
                    xtr.Close();
                else if (sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// Pairs each text node with the name of the most recently opened element, so
        /// &lt;Close&gt;105&lt;/Close&gt; is stored under Close. Empty elements such as
        /// &lt;Volume/&gt; are passed to AddValue with no text.
        /// </summary>
        private static void GetValues(XmlTextReader reader, IDictionary<string, object> values)
        {
            string name = null;
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            name = reader.Name;
                            if (reader.IsEmptyElement)
                            {
                                AddValue(values, name, null);
                            }
                            break;

                        }
                    case XmlNodeType.Text:
                        {
                            AddValue(values, name, reader.Value);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Builds the case-insensitive lookup tables. It sets both ends of the date window to the
        /// trading day before yesterday, the same fallback GetDataKey uses for an unreadable date.
        /// </summary>
        static YahooFinanceHistoricalDataDataProvider()
        {
            ColumnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ColumnTypes.Add("Volume", "Integer");
            ColumnTypes.Add("Adj_Close", "Double");
            ColumnTypes.Add("Close", "Double");
            ColumnTypes.Add("High", "Double");
            ColumnTypes.Add("Low", "Double");
            ColumnTypes.Add("Open", "Double");
            ColumnTypes.Add("Date", "DateTimeSQL");
            ColumnSynonyms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ColumnSynonyms.Add("Adj_Close", "AdjClose");
            PrevColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            PrevColumns.Add("Volume", "PrevVolume");
            PrevColumns.Add("Adj_Close", "PrevAdjClose");
            PrevColumns.Add("Close", "PrevClose");
            PrevColumns.Add("High", "PrevHigh");
            PrevColumns.Add("Low", "PrevLow");
            PrevColumns.Add("Open", "PrevOpen");
            PrevColumns.Add("Date", "PrevDate");
            EndDate = GetLastTradeDate(DateAndTime.Now.AddDays(-1.0));
            StartDate = GetLastTradeDate(DateAndTime.Now.AddDays(-1.0));
        }

        /// <summary>
        /// Maps an element name to the conversion AddValue applies, and also decides which elements
        /// are kept at all.
        /// </summary>
        private static Dictionary<string, string> ColumnTypes;

        /// <summary>
        /// Extra names under which GetDataFromFile copies a column.
        /// </summary>
        private static Dictionary<string, string> ColumnSynonyms;

        /// <summary>
        /// Maps each column of the preceding quote to the name it gets in values.
        /// </summary>
        private static Dictionary<string, string> PrevColumns;

        /// <summary>
        /// Latest date the next query should cover. It is static, so every instance shares it, and
        /// GetDataKey changes it.
        /// </summary>
        public static DateTime EndDate { get; set; }

        /// <summary>
        /// Earliest date the next query should cover. GetDataKey only ever moves it earlier.
        /// </summary>
        public static DateTime StartDate { get; set; }
    }
}
