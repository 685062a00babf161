using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

// Starts the site with the README's start command on a free port, and stops it at the end.
public class Site : IDisposable
{
	public static readonly string Repo = FindRepo();
	public static readonly string Root = Path.Combine(Repo, "src");
	static readonly int Run = Random.Shared.Next(1, 20000) * 100000;
	static int last;
	readonly Process process;
	readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

	public Site()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		var start = new ProcessStartInfo("bash", Path.Combine(Repo, "start.sh"));
		start.Environment["PORT"] = port.ToString();
		process = Process.Start(start);
		http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
		for (var until = DateTime.Now.AddMinutes(5); ; Thread.Sleep(1000))
		{
			try
			{
				if (Get("unsubscribed.aspx").StatusCode == HttpStatusCode.OK)
					break;
			}
			catch (HttpRequestException) when (DateTime.Now < until && !process.HasExited) { }
		}
	}

	static string FindRepo()
	{
		var dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "start.sh")))
			dir = Path.GetDirectoryName(dir.TrimEnd('/'));
		return dir;
	}

	// A message ID that no other test, and no earlier run, has used.
	public static int NewMessage() => Run + Interlocked.Increment(ref last);

	public static string MessageDir(int m) => Path.Combine(Root, "messages", m.ToString());

	public HttpResponseMessage Get(string path) => http.GetAsync(path).GetAwaiter().GetResult();

	public static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

	public HttpResponseMessage Send(string method, params (string, object)[] args)
	{
		var form = args.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2.ToString()));
		return http.PostAsync("TrackingService.asmx/" + method, new FormUrlEncodedContent(form)).Result;
	}

	// Calls a method of the web service with HTTP POST, as the client may, and reads its XML answer.
	public XElement Post(string method, params (string, object)[] args)
	{
		var response = Send(method, args);
		var text = Text(response);
		Assert.True(response.IsSuccessStatusCode, text);
		return text == "" ? null : XElement.Parse(text);
	}

	public void Dispose()
	{
		Process.Start("kill", process.Id.ToString()).WaitForExit();
		process.WaitForExit();
	}
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }
