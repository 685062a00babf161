/*
 * Exercises the account and unsubscribe methods of the web service, then checks the database
 * directly by running the sqlite3 command-line tool on App_Data/track.db.
 */
using System.Diagnostics;
using Xunit;

// The account jobs of TrackingService.asmx, read back from the database with sqlite3.
[Collection("site")]
public class AccountTests
{
	readonly Site site;

	public AccountTests(Site site) => this.site = site;

	static string Sql(string sql)
	{
		// By default, sqlite3 prints columns separated by "|" and rows separated by newlines; the
		// assertions below compare against that form.
		var start = new ProcessStartInfo("sqlite3", [Path.Combine(Site.Root, "App_Data", "track.db"), sql]) { RedirectStandardOutput = true };
		using var process = Process.Start(start);
		string output = process.StandardOutput.ReadToEnd().Trim();
		process.WaitForExit();
		return output;
	}

	[Fact]
	public void CreateAccountGivesNewRisingIDs()
	{
		int first = int.Parse(site.Post("CreateAccount").Value);
		int second = int.Parse(site.Post("CreateAccount").Value);
		Assert.Equal(first + 1, second);
		// The second new ID must also be the highest in the table.
		Assert.Equal(second.ToString(), Sql("SELECT Max(ID) FROM Account"));
	}

	[Fact]
	public void UpdateAccountStoresTheFields()
	{
		int id = int.Parse(site.Post("CreateAccount").Value);
		site.Post("UpdateAccount", ("ID", id), ("RegKey", "K1"), ("RegDate", "2026-01-02"), ("Version", "2.1"), ("OS", "XP"),
			("Net", "1.1"), ("IE", "6.0"), ("MDAC", "2.8"), ("Jet", "4.0"));
		Assert.Equal("K1|2026-01-02|2.1|XP|1.1|6.0|2.8|4.0", Sql($"SELECT RegKey, RegDate, Version, OS, Net, IE, MDAC, Jet FROM Account WHERE ID = {id}"));
	}

	[Fact]
	public void ConfirmUnsubscribedEmailsMarksOnlyThoseRows()
	{
		int client = Site.NewMessage();
		Sql($"INSERT INTO Track VALUES ({client}, 8, 'a@b.c', '3', 0), ({client}, 8, 'b@b.c', '3', 0), ({client}, 8, 'c@b.c', '3', 0), " +
			$"({client}, 8, 'a@b.c', '1', 0), ({client}, 9, 'a@b.c', '3', 0), ({client + 1}, 8, 'a@b.c', '3', 0)");
		// Repeating the unsubscribedEmails key sends both addresses as one list.
		site.Post("ConfirmUnsubscribedEmails", ("clientID", client), ("messageID", 8), ("unsubscribedEmails", "a@b.c"), ("unsubscribedEmails", "b@b.c"));
		Assert.Equal("a@b.c|3|8|1\nb@b.c|3|8|1\nc@b.c|3|8|0\na@b.c|1|8|0\na@b.c|3|9|0\na@b.c|3|8|0",
			Sql($"SELECT Email, Type, MessageID, Unsubscribed FROM Track WHERE ClientID IN ({client}, {client + 1}) ORDER BY rowid"));
	}
}
