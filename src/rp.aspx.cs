/*
 * Handles tracking hits for email messages. It reads the message, client, email and type from the
 * query string, and for an open (t=1), a link click (t=2) or an unsubscribe (t=3) it appends one
 * tab-separated record to the matching file in the message's directory, then redirects link and
 * unsubscribe hits. Each parameter is also read under an "amp;" prefixed name, for URLs whose
 * ampersands arrived encoded as &amp;. Parameter r makes the page send an empty response (1) or
 * stream the tracking file (2) instead of recording.
 */
namespace track
{
	using System;
	using System.IO;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Data.OleDb;
	
	public class TrackRedirectPage : System.Web.UI.Page
	{
		public static OleDbConnection Connection;
		private OleDbCommand command;
		
		public enum TypeQuery
		{
			Open = 0,
			Link = 1,
			Unsubscribe = 2
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				string s_r = Request["r"];
				string qs = Request.ServerVariables["QUERY_STRING"];
				int ID=Convert.ToInt32(Request["ID"]);
				int c=Request["c"]!=null ? Convert.ToInt32(Request["c"]) : Convert.ToInt32(Request["amp;c"]);
				int m=Request["m"]!=null ? Convert.ToInt32(Request["m"]) : Convert.ToInt32(Request["amp;m"]);
				string email=Request["e"]!=null ? Request["e"] : Request["amp;e"];
				string t=Request["t"]!=null ? Request["t"] : Request["amp;t"];
				// A missing ID, c or m becomes 0 through Convert.ToInt32(null), so the request is
				// rejected with a log line. A non-numeric value throws instead and is logged by
				// the outer catch.
				if(ID==0 || c==0 || m==0 || t==null || "1-2-3".IndexOf(t)==-1 || email==null)
				{
					Log.Write(Request.UserHostAddress + "\tbad request to rp.aspx: " + qs);
					return;
				}
				string url = string.Empty;
				if(t=="2")
				{
					if(Request["url"]!=null)
						url=Request["url"];
					else if(Request["amp;url"]!=null)
						url=Request["amp;url"];
				}
				else if (t == "3")
				{
					url = "Unsubscribe";
				}

				// Application.Lock serializes GetCountry calls across concurrent requests.
				Application.Lock();
				string country=Global.Ip2Country.GetCountry(Request.UserHostAddress);
				Application.UnLock();

				string directory=Global.MessageDirectorys +"\\"+ m;
				string fileName=directory+"\\open.txt";
				if (t=="2")
				{
					fileName=Global.GetLinkFileName(m, url);
				}
				else if (t=="3")
				{
					fileName=directory+"\\unsubscribe.txt";
					url = "unsubscribed.aspx?email="+HttpUtility.UrlEncode(email);
				}
						
				try
				{
					if(s_r=="1")
					{
						Response.Write("");
					}
					else if (s_r=="2")
					{
						SendFile(fileName);
					}
					else
					{
						if( Global.GetLinesCount(fileName, email) == 0 ) /*workaround: check for open record before recording open*/
						{
							if(!Directory.Exists(directory))
							{
								Directory.CreateDirectory(directory);}
							
							StreamWriter SW=new StreamWriter(fileName, true);
							// This field order is what TrackingService reads back: it takes index
							// 1 as the email and maps the fields onto its report columns.
							string s = string.Format("{0}\t{1}\t{2}\t{3}\t{4}", DateTime.Now, email, Request.UserHostAddress, country, Request.Browser.Platform);
							SW.WriteLine(s); 
							SW.Close();
						}
					}
					// Opens get no redirect. Link hits go to the tracked url, and unsubscribes go
					// to unsubscribed.aspx with the email URL-encoded. Response.Redirect aborts
					// the thread, and the outer catch ignores ThreadAbortException.
					if(t!="1")
						Response.Redirect(url);
				}
				catch(Exception ex)
				{
					Log.Write(ex, Request);
				}
			}
			catch(System.Threading.ThreadAbortException){}
			catch(Exception ex)
			{
				Log.Write(ex, Request);
			}
		}

		private bool SendFile(string filename)
		{
			string[] ss = filename.Split(new char[]{'.'});
			string ext=ss[ss.Length-1];
			ext=ext.ToLower();
			// The extension is the text after the last dot, lowercased, so open.txt looks up .txt.
			// Unknown extensions fall back to application/octet-stream.
			string mime = (string)Global.Mime["."+ext];
			if(mime==null)
			{
				mime = "application/octet-stream";
			}
			FileStream fs = null;
			try
			{
				fs= File.OpenRead(filename);
				Response.ContentType = mime;
				Response.AddHeader("Content-Length", fs.Length.ToString());
				Response.WriteFile (filename);
				return true; 
			}
			catch(Exception ex)
			{
				Log.Write (ex, Request);

			}
			finally
			{
				if (fs!=null)
					fs.Close();
			}
			return false;
		}

		/// <summary>
		/// Runs a scalar query on the shared connection under its lock and returns 0 if the query
		/// fails.
		/// </summary>
		public int GetCount(string cmd)
		{
			int cont=0;
			OleDbCommand command = new OleDbCommand (cmd, Connection) ;

			try
			{
				lock(Connection)
				{
					cont = Convert.ToInt32(command.ExecuteScalar());
				} 
			}
			catch(Exception ex)
			{
				Log.Write(ex, Request);
			}
			finally
			{
				command.Dispose();
			}
			return cont;
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
