/*
 * Prepares shared state once when the application starts: the log, the root folder for per-message
 * tracking files, the IP-to-country table, one MIME mapping and a single opened OleDb connection
 * that TrackingService and TrackRedirectPage both use. The static helpers find a link's tracking
 * file and count its tab-separated lines, optionally only those for one address.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Web;
using System.Data.OleDb;

namespace track
{
	public class Global : System.Web.HttpApplication
	{
		public static string MessageDirectorys;
		public static Ip2Country Ip2Country;
		public static Hashtable Mime = new Hashtable();
		public const int ColumnCount = 5;	// date, e-mail, IP, country, platform

		protected void Application_Start(Object sender, EventArgs e)
		{
			// Trailing separators are trimmed so that joining with a backslash never doubles one.
			string root = HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\');
			Log.Init(root);
			MessageDirectorys = root + "\\" + ConfigurationManager.AppSettings["MessageDirectorys"];
			Ip2Country = new Ip2Country(root + "\\App_Data\\ip-to-country.csv");
			Mime[".txt"] = "text/plain";
			OleDbConnection connection = new OleDbConnection(ConfigurationManager.ConnectionStrings["track"].ConnectionString);
			connection.Open();
			TrackingService.Connection = connection;
			TrackRedirectPage.Connection = connection;
		}

		public static string GetLinkFileName(int messageID, string link)
		{
			// The link is URL-encoded so a full address can serve as a file name inside the
			// message's folder.
			return MessageDirectorys + "\\" + messageID + "\\" + HttpUtility.UrlEncode(link) + ".txt";
		}

		public static int GetLinesCount(string fileName)
		{
			return GetLinesCount(fileName, "");
		}

		public static int GetLinesCount(string fileName, string email)
		{
			int count = 0;
			// A missing file counts as zero lines.
			if(File.Exists(fileName))
			{
				foreach(string line in File.ReadAllLines(fileName))
				{
					// An empty email counts every line; otherwise only lines whose second
					// tab-separated field equals it.
					if(email == "" || line.Split('\t')[1] == email)
						count++;
				}
			}
			return count;
		}
	}
}
