/*
 * Tests drive the provider the way a host does: a key names a file in a fresh temp folder, the
 * feed's XML answer is written there, and the provider reads it back into a case-insensitive
 * dictionary. Each test first closes the static StartDate/EndDate window on one day, because the
 * provider widens that window across calls and tickers. Results are checked as return codes (0, -1
 * or -10) and as typed values such as DateTime, double and long.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RenlaLix;
using Xunit;

namespace DataProviders.Tests
{
    public class YahooFinanceHistoricalDataDataProviderTests
    {
        private readonly IDataProvider provider = new YahooFinanceHistoricalDataDataProvider();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder
        /// and never reads another test's files.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        // The feed's answer: quotes newest first, each with its Date as the first child.
        private static string Feed(params string[] quotes)
        {
            return "<query><results>" + string.Join("\n", quotes) + "</results></query>";
        }

        private static string Quote(string date, string close, string adjClose)
        {
            return "<quote Symbol=\"MSFT\"><Date>" + date + "</Date><Open>99</Open><High>110</High><Low>98</Low><Close>" + close + "</Close><Volume>3000000000</Volume><Adj_Close>" + adjClose + "</Adj_Close></quote>";
        }

        /// <summary>
        /// Week has no 2014-03-04 and no weekend days, so the day before 2014-03-07 is 2014-03-06.
        /// Each adjusted close is half its close, so both percent changes come out equal: 5/100 =
        /// 2.5/50 = 0.05.
        /// </summary>
        private static readonly string Week = Feed(Quote("2014-03-07", "105", "52.5"), Quote("2014-03-06", "100", "50"), Quote("2014-03-05", "90", "45"), Quote("2014-03-03", "80", "40"));

        // Closes the shared window on one day, so that results don't depend on earlier tests.
        private static void Window(string date)
        {
            YahooFinanceHistoricalDataDataProvider.StartDate = DateTime.Parse(date, CultureInfo.InvariantCulture);
            // Both bounds are set to one day, so any request's dates can only widen the window
            // from there.
            YahooFinanceHistoricalDataDataProvider.EndDate = YahooFinanceHistoricalDataDataProvider.StartDate;
        }

        // Does what a host does: key, URL, download into the key's file, read it on the same keys.
        private int Request(IList<string> keys, string feed, IDictionary<string, object> values, out string url)
        {
            string fileName = Path.Combine(folder, provider.GetDataKey(keys));
            url = provider.GetDataUrl(keys);
            // The file goes where the key names it, just as the example host's download does, so
            // the provider finds it under that name.
            File.WriteAllText(fileName, feed);
            return provider.GetDataFromFile(keys, values, fileName);
        }

        // Trade days skip weekends, so how far back they lie depends on today's weekday.
        private static void AssertWeekdayBeforeToday(string text, int minDays, int maxDays)
        {
            DateTime date = DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Both dates are midnights, so TotalDays is a whole number of days.
            Assert.InRange((DateTime.Today - date).TotalDays, minDays, maxDays);
            Assert.NotEqual(DayOfWeek.Saturday, date.DayOfWeek);
            Assert.NotEqual(DayOfWeek.Sunday, date.DayOfWeek);
        }

        private static Dictionary<string, object> Values()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void QuoteOnDateReadsDayAndPreviousTradeDay()
        {
            Window("2014-03-20");
            var keys = new List<string> { "MSFT", "2014-03-07" };
            var values = Values();
            string url;
            Assert.Equal(0, Request(keys, Week, values, out url));
            Assert.True(File.Exists(Path.Combine(folder, "MSFT.xml")));
            // startDate is four days before the requested 2014-03-07. endDate stays at the
            // window's 2014-03-20 because the request lies inside it.
            Assert.Contains("symbol%20%3D%20%22MSFT%22%20and%20startDate%20%3D%20%222014-03-03%22%20and%20endDate%20%3D%20%222014-03-20%22", url);
            Assert.Equal(new DateTime(2014, 3, 7), values["Date"]);
            Assert.Equal(105.0, values["Close"]);
            Assert.Equal(3000000000L, values["Volume"]);
            Assert.Equal(3000000000L, values["PrevVolume"]);
            Assert.Equal(52.5, values["AdjClose"]);
            Assert.Equal(new DateTime(2014, 3, 6), values["PrevDate"]);
            Assert.Equal(100.0, values["PrevClose"]);
            // Change is 105 - 100 = 5 and ChangeInPercent is 5/100. The doubles are compared to 9
            // decimal places.
            Assert.Equal(5.0, (double)values["Change"], 9);
            Assert.Equal(0.05, (double)values["ChangeInPercent"], 9);
            Assert.Equal(2.5, (double)values["AdjChange"], 9);
            Assert.Equal(0.05, (double)values["AdjChangeInPercent"], 9);
        }

        [Fact]
        public void OtherDatesAreRewrittenAsText()
        {
            Window("2014-03-20");
            var keys = new List<string> { "MSFT", "41705" };
            var values = Values();
            string url;
            Assert.Equal(0, Request(keys, Week, values, out url));
            // The numeric key is expected to be replaced in the caller's list with its yyyy-MM-dd
            // text.
            Assert.Equal("2014-03-07", keys[1]);
            Assert.Equal(105.0, values["Close"]);

            // Neither a date nor a number: the trade day before yesterday.
            keys = new List<string> { "MSFT", "soon" };
            provider.GetDataKey(keys);
            // With no weekend days counted, the day before yesterday lies 2 to 4 calendar days
            // back, depending on today's weekday.
            AssertWeekdayBeforeToday(keys[1], 2, 4);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("0")]
        public void WithoutDateReadsNewestQuote(string date)
        {
            Window("2014-03-20");
            // null stands for a request with no date key at all. "" and "0" put an empty or zero
            // date in second place.
            var keys = date == null ? new List<string> { "MSFT" } : new List<string> { "MSFT", date };
            var values = Values();
            string url;
            Assert.Equal(0, Request(keys, Week, values, out url));
            Assert.Equal(105.0, values["Close"]);
            Assert.Equal(100.0, values["PrevClose"]);
            // The URL ends on the last trade day.
            AssertWeekdayBeforeToday(url.Substring(url.IndexOf("endDate%20%3D%20%22", StringComparison.Ordinal) + 19, 10), 1, 3);
        }

        [Theory]
        [InlineData("2014-02-28", -10)] // before the file's range
        [InlineData("2014-03-03", -10)] // the oldest day has no day before
        [InlineData("2014-03-04", -1)]  // not traded inside the range
        [InlineData("2014-03-12", -10)] // after the range, not past EndDate
        public void DateTheFileCannotAnswer(string date, int expected)
        {
            // -10 marks a date outside what the file's quotes can answer. -1 marks a date inside
            // that range with no quote of its own.
            Window("2014-03-20");
            string url;
            Assert.Equal(expected, Request(new List<string> { "MSFT", date }, Week, Values(), out url));
        }

        [Fact]
        public void NothingToReadGivesMinusOne()
        {
            string url;
            // An empty results element has no quote to read.
            Assert.Equal(-1, Request(new List<string> { "MSFT" }, Feed(), Values(), out url));

            // A date past EndDate.
            var keys = new List<string> { "MSFT", "2014-03-12" };
            string fileName = Path.Combine(folder, provider.GetDataKey(keys));
            File.WriteAllText(fileName, Week);
            // The key call had widened EndDate to 2014-03-12. Lowering it afterwards leaves the
            // date past EndDate, which gives -1 rather than the -10 of a date merely past the
            // file's quotes.
            YahooFinanceHistoricalDataDataProvider.EndDate = new DateTime(2014, 3, 10);
            Assert.Equal(-1, provider.GetDataFromFile(keys, Values(), fileName));

            // Missing or empty keys, a null dictionary, and an empty or missing file name are each
            // answered with null or -1 rather than an exception.
            Assert.Null(provider.GetDataKey(new List<string>()));
            Assert.Null(provider.GetDataUrl(new List<string> { "" }));
            Assert.Equal(-1, provider.GetDataFromFile(null, Values(), fileName));
            Assert.Equal(-1, provider.GetDataFromFile(new List<string> { "" }, Values(), fileName));
            Assert.Equal(-1, provider.GetDataFromFile(keys, null, fileName));
            Assert.Equal(-1, provider.GetDataFromFile(keys, Values(), ""));
            Assert.Equal(-1, provider.GetDataFromFile(keys, Values(), Path.Combine(folder, "none.xml")));
        }

        [Fact]
        public void WindowIsSharedAcrossRequestsAndTickers()
        {
            Window("2014-03-07");
            provider.GetDataKey(new List<string> { "MSFT", "2014-03-12" });
            provider.GetDataKey(new List<string> { "MSFT" });
            var keys = new List<string> { "IBM", "2014-03-03" };
            Assert.Equal("IBM.xml", provider.GetDataKey(keys));
            // The later calls for MSFT without a date and for IBM did not shrink the end that the
            // 2014-03-12 request set. The IBM date moved the start four days back, from 2014-03-03
            // to 2014-02-27.
            Assert.Equal(new DateTime(2014, 2, 27), YahooFinanceHistoricalDataDataProvider.StartDate);
            Assert.Equal(new DateTime(2014, 3, 12), YahooFinanceHistoricalDataDataProvider.EndDate);
            Assert.Contains("%22IBM%22%20and%20startDate%20%3D%20%222014-02-27%22%20and%20endDate%20%3D%20%222014-03-12%22", provider.GetDataUrl(keys));
        }

        [Fact]
        public void NoChangeFromCloseThatDoesNotParseOrPreviousCloseOfZero()
        {
            Window("2014-03-20");
            var values = Values();
            string url;
            // The day's close cannot be parsed and the previous adjusted close is zero. Close is
            // still stored, as null, but neither change is added.
            string feed = Feed(Quote("2014-03-07", "n/a", "52.5"), Quote("2014-03-06", "100", "0"));
            Assert.Equal(0, Request(new List<string> { "MSFT", "2014-03-07" }, feed, values, out url));
            Assert.Null(values["Close"]);
            Assert.False(values.ContainsKey("Change"));
            Assert.False(values.ContainsKey("AdjChange"));
        }
    }
}
