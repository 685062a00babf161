/*
 * Records opens, clicks and unsubscribes through rp.aspx, then reads them back through the web
 * service's statistics, report, list, count and delete methods. Each call uses a fresh message ID,
 * so earlier files cannot affect the numbers.
 */
using System.Xml.Linq;
using Xunit;

// What the desktop client reads from TrackingService.asmx of what rp.aspx recorded.
[Collection("site")]
public class ReportTests
{
	/// <summary>
	/// The XML answers of the web service use this namespace.
	/// </summary>
	static readonly XNamespace ns = "http://tempuri.org/";
	const string One = "http://example.com/one?x=1", Two = "http://example.com/two";
	readonly Site site;

	public ReportTests(Site site) => this.site = site;

	// A new message with opens by two addresses, two clicks on One, one on Two and one unsubscribe.
	int Record()
	{
		int m = Site.NewMessage();
		string rp = $"rp.aspx?ID=1&c=1&m={m}&e=";
		foreach (var query in new[] { "a@b.c&t=1", "b@b.c&t=1", "a@b.c&t=2&url=" + Uri.EscapeDataString(One),
			"b@b.c&t=2&url=" + Uri.EscapeDataString(One), "a@b.c&t=2&url=" + Uri.EscapeDataString(Two), "a@b.c&t=3" })
			site.Get(rp + query);
		return m;
	}

	/// <summary>
	/// A returned DataSet lists its rows as Table1 elements.
	/// </summary>
	static string[] Column(XElement dataSet, string column) => dataSet.Descendants("Table1").Select(row => (string)row.Element(column)).ToArray();

	static string[] Strings(XElement list) => list.Elements(ns + "string").Select(e => e.Value).ToArray();

	int[] Statistics(int m)
	{
		// The parameter name campaingID is spelled as the service expects it.
		var s = site.Post("GetMessageStatistics", ("clientID", 1), ("campaingID", 1), ("messageID", m));
		return new[] { (int)s.Element(ns + "OpenCount"), (int)s.Element(ns + "ClickCount"), (int)s.Element(ns + "UnsubscribeCount") };
	}

	[Fact]
	public void GetDomainAnswersTheConfiguredDomain() => Assert.Equal("127.0.0.1:8080", site.Post("GetDomain").Value);

	[Fact]
	public void CreateMassageDirectoryMakesTheFolderAndRefusesOneOutside()
	{
		int m = Site.NewMessage();
		site.Post("CreateMassageDirectory", ("messageID", m));
		Assert.True(Directory.Exists(Site.MessageDir(m)));
		// A message ID that climbs out of the messages folder must fail, and no folder may appear
		// beside it.
		Assert.False(site.Send("CreateMassageDirectory", ("messageID", "../x" + m)).IsSuccessStatusCode);
		Assert.False(Directory.Exists(Path.Combine(Site.Root, "x" + m)));
	}

	[Fact]
	public void StatisticsCountOpensClicksAndUnsubscribes()
	{
		// The six hits of Record give 2 opens, 3 clicks (two on One and one on Two) and 1
		// unsubscribe.
		Assert.Equal(new[] { 2, 3, 1 }, Statistics(Record()));
		Assert.Equal(new[] { 0, 0, 0 }, Statistics(Site.NewMessage()));	// a message with no folder yet
	}

	[Fact]
	public void ReportsPageTheTrackingLines()
	{
		int m = Record();
		var open = site.Post("GetOpenReport", ("clientID", 1), ("messageID", m), ("top", 10), ("startID", 1));
		// With startID 1, only the row after the first open is returned, numbered 2. The Country
		// column shows ZZ for 127.0.0.1.
		Assert.Equal(new[] { "2" }, Column(open, "ID"));
		Assert.Equal(new[] { "b@b.c" }, Column(open, "Email"));
		Assert.Equal(new[] { "ZZ" }, Column(open, "Country"));
		var link = site.Post("GetLinkReport", ("clientID", 1), ("messageID", m), ("link", One), ("top", 10), ("startID", 0));
		Assert.Equal(new[] { "a@b.c", "b@b.c" }, Column(link, "Email"));
		// Passing "Unsubscribe" as the link reads the unsubscribe records rather than a link's
		// clicks.
		var unsubscribe = site.Post("GetLinkReport", ("clientID", 1), ("messageID", m), ("link", "Unsubscribe"), ("top", 10), ("startID", 0));
		Assert.Equal(new[] { "a@b.c" }, Column(unsubscribe, "Email"));
	}

	[Fact]
	public void EmailListsNameWhoOpenedAndWhoClicked()
	{
		int m = Record();
		Assert.Equal(new[] { "a@b.c", "b@b.c" }, Strings(site.Post("GetOpenEmailList", ("clientID", 1), ("messageID", m))));
		Assert.Equal(new[] { "a@b.c" }, Strings(site.Post("GetLinkEmailList", ("clientID", 1), ("messageID", m), ("link", Two))));
	}

	[Fact]
	public void GetLinkClickCountCountsOneLink()
	{
		int m = Record();
		Assert.Equal("2", site.Post("GetLinkClickCount", ("clientID", 1), ("campaingID", 1), ("messageID", m), ("link", One)).Value);
	}

	[Fact]
	public void DeletesRemoveALinksClicksThenTheMessage()
	{
		int m = Record();
		site.Post("DeleteMessageLinkReports", ("clientID", 1), ("messageID", m), ("link", One));
		// Deleting One's clicks leaves 1 click (the click on Two), while the opens and the
		// unsubscribe are unchanged.
		Assert.Equal(new[] { 2, 1, 1 }, Statistics(m));
		site.Post("DeleteMessageReports", ("clientID", 1), ("messageID", m));
		Assert.False(Directory.Exists(Site.MessageDir(m)));
	}
}
