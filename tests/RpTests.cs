/*
 * Calls rp.aspx as a mail client's images and links would, then checks the tab-separated files it
 * writes in the message's folder, its redirects and its log.
 */
using System.Net;
using Xunit;

// rp.aspx and unsubscribed.aspx, called as a mail client calls them.
[Collection("site")]
public class RpTests
{
	readonly Site site;

	public RpTests(Site site) => this.site = site;

	/// <summary>
	/// Requests rp.aspx with fixed ID and c values and returns the response body.
	/// </summary>
	string Track(int m, string e, string t, string more = "") => Site.Text(site.Get($"rp.aspx?ID=1&c=1&m={m}&e={e}&t={t}{more}"));

	static string[] Lines(int m, string file) => File.ReadAllLines(Path.Combine(Site.MessageDir(m), file));

	[Fact]
	public void OpenIsRecordedOnceAnAddressWithItsCountry()
	{
		int m = Site.NewMessage();
		Assert.Equal("", Track(m, "a@b.c", "1"));
		Track(m, "a@b.c", "1");
		Track(m, "d@b.c", "1");
		var lines = Lines(m, "open.txt");
		Assert.Equal(2, lines.Length);
		// Fields 1 to 3 of a line hold the address, the IP and the country.
		Assert.Equal(new[] { "a@b.c", "127.0.0.1", "ZZ" }, lines[0].Split('\t')[1..4]);
		Assert.Equal("d@b.c", lines[1].Split('\t')[1]);
	}

	[Fact]
	public void KeysWrittenAsAmpEntitiesAreRead()
	{
		int m = Site.NewMessage();
		// Query keys written with &amp; must still be found.
		site.Get($"rp.aspx?ID=1&amp;c=1&amp;m={m}&amp;e=a@b.c&amp;t=1");
		Assert.Single(Lines(m, "open.txt"));
	}

	[Fact]
	public void ClickIsRecordedInTheLinksFileAndRedirects()
	{
		int m = Site.NewMessage();
		// The encoded target is decoded and sent back as a 302 redirect; the click goes into the
		// single link file of the message's folder.
		var response = site.Get($"rp.aspx?ID=1&c=1&m={m}&e=a@b.c&t=2&url=http://example.com/x%3Fy%3D1");
		Assert.Equal(HttpStatusCode.Found, response.StatusCode);
		Assert.Equal("http://example.com/x?y=1", response.Headers.Location.ToString());
		var file = Assert.Single(Directory.GetFiles(Site.MessageDir(m)));
		Assert.Contains("\ta@b.c\t", File.ReadAllText(file));
	}

	[Fact]
	public void UnsubscribeIsRecordedAndShowsTheAddress()
	{
		int m = Site.NewMessage();
		// %26 carries an & inside the address; the address is stored decoded and shown
		// HTML-encoded on the unsubscribed page.
		var response = site.Get($"rp.aspx?ID=1&c=1&m={m}&e=o'neil%26co@b.c&t=3");
		Assert.Equal(HttpStatusCode.Found, response.StatusCode);
		Assert.Equal("o'neil&co@b.c", Lines(m, "unsubscribe.txt")[0].Split('\t')[1]);
		var page = Site.Text(site.Get(response.Headers.Location.ToString()));
		Assert.Contains(">o&#39;neil&amp;co@b.c</span>", page);
	}

	[Fact]
	public void ReadOnlyRequestsRecordNothing()
	{
		int m = Site.NewMessage();
		// r=1 answers empty and creates no folder; r=2 returns open.txt's content as text/plain.
		Assert.Equal("", Track(m, "a@b.c", "1", "&r=1"));
		Assert.False(Directory.Exists(Site.MessageDir(m)));
		Track(m, "a@b.c", "1");
		var response = site.Get($"rp.aspx?ID=1&c=1&m={m}&e=x@b.c&t=1&r=2");
		Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
		Assert.Equal(File.ReadAllText(Path.Combine(Site.MessageDir(m), "open.txt")), Site.Text(response));
	}

	[Fact]
	public void BadRequestIsLogged()
	{
		// A request without the e parameter is written to Log.txt together with its query.
		string query = $"ID=1&c=1&m={Site.NewMessage()}&t=1&r=1";
		site.Get("rp.aspx?" + query);
		Assert.Contains("\tbad request to rp.aspx: " + query, File.ReadAllText(Path.Combine(Site.Root, "Log.txt")));
	}
}
