/*
 * Exposes SOAP web methods that manage Account rows through OLE DB and read per-message tracking
 * files stored as tab-separated text under Global.MessageDirectorys. Database work uses the static
 * Connection, which must be assigned before any method runs. Commands are built lazily per service
 * instance and executed under lock(Connection). Each message has a directory
 * MessageDirectorys\messageID, where open.txt and unsubscribe.txt hold open and unsubscribe
 * records and every other file is counted as clicks on one link. Many methods log failures through
 * Log.Write and return an empty or partial result instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Services;
using System.Data.OleDb;

namespace track
{
	public class TrackingService : System.Web.Services.WebService
	{
		/// <summary>
		/// Shared by all instances, this connection backs every command and also serves as the lock
		/// object that serializes their execution.
		/// </summary>
		public static OleDbConnection Connection;
		/// <summary>
		/// Each cached command is created on first use and reused by later calls on the same
		/// instance, with its parameter values overwritten each time.
		/// </summary>
		private OleDbCommand olecmdGetId;
		private OleDbCommand olecmdCreate ;
		private OleDbCommand olecmdUpdate ;
		private OleDbCommand confUnsubCmd;

		public TrackingService()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components = null;
				
		private void InitializeComponent()
		{
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		#endregion

		/// <summary>
		/// Reads the highest ID in Account, which CreateAccount returns as the ID of the row it
		/// just inserted.
		/// </summary>
		private int GetLastID()
		{
			if(olecmdGetId == null)
			{
				olecmdGetId = new OleDbCommand ( "SELECT Max(ID) FROM Account", Connection) ;
			}
			
			// Monitor locks are re-entrant on the same thread, so calling this from inside
			// CreateAccount's lock(Connection) does not deadlock.
			lock(Connection)
			{
				return Convert.ToInt32(olecmdGetId.ExecuteScalar());
			}
		}
		
		[WebMethod]
		public int CreateAccount()
		{
			if(olecmdCreate == null)
			{
				olecmdCreate = new OleDbCommand ("INSERT INTO Account (LastAccessed) VALUES (?)", Connection);
				olecmdCreate.Parameters.Add("LastAccessed" ,OleDbType.Date);
			}

			// The insert and the Max(ID) read share one lock, so no other insert through this lock
			// can run between them. The result is the new row's ID as long as IDs grow with each
			// insert.
			lock(Connection)
			{
				olecmdCreate.Parameters["LastAccessed"].Value=DateTime.Now;
				olecmdCreate.ExecuteNonQuery();
				return GetLastID();
			}
		}

		[WebMethod]
		public string GetDomain()
		{
			// Returns null when the Domain key is absent from appSettings.
			return ConfigurationManager.AppSettings["Domain"];
		}

		[WebMethod]
		public void UpdateAccount(int ID, string RegKey, string RegDate, string Version, string OS, string Net, string IE, string MDAC, string Jet)
		{
			try
			{
				if(olecmdUpdate == null)
				{
				
					// OLE DB binds ? markers by position, so the parameters below must be added in
					// the same order as the markers. The names only serve to look them up when
					// values are assigned.
					olecmdUpdate = new OleDbCommand ("UPDATE Account SET RegKey = ?, RegDate = ?, Version = ?, OS = ?, Net = ?, IE = ?, MDAC = ?, Jet = ?, LastAccessed = ? WHERE ID = ?", Connection);
					olecmdUpdate.Parameters.Add("RegKey",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("RegDate",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("Version",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("OS",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("Net",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("IE",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("MDAC",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("Jet",  OleDbType.Char );
					olecmdUpdate.Parameters.Add("LastAccessed" ,OleDbType.Date);
					olecmdUpdate.Parameters.Add("ID" ,OleDbType.Integer);
				}
			
			
				lock(Connection)
				{
					olecmdUpdate.Parameters["RegKey"].Value=RegKey;
				
					DateTime  dt= DateTime.MinValue;
					try
					{
						dt=DateTime.Parse("RegDate");
					}
					catch{}
					if(dt==DateTime.MinValue)
						olecmdUpdate.Parameters["RegDate"].Value=RegDate;
					else
						olecmdUpdate.Parameters["RegDate"].Value=null;
				
					olecmdUpdate.Parameters["Version"].Value=Version;
					olecmdUpdate.Parameters["OS"].Value=OS;
					olecmdUpdate.Parameters["Net"].Value=Net;
					olecmdUpdate.Parameters["IE"].Value=IE;   
					olecmdUpdate.Parameters["MDAC"].Value=MDAC;
					olecmdUpdate.Parameters["Jet"].Value=Jet;
					olecmdUpdate.Parameters["LastAccessed"].Value=DateTime.Now;
					olecmdUpdate.Parameters["ID"].Value=ID;
					// Runs the UPDATE, and its scalar return value is ignored.
					olecmdUpdate.ExecuteScalar();
				}
			}
			catch( Exception ex)
			{
				// Any failure is logged and the caller receives no error.
				Log.Write(ex);
			}
		}

	    [WebMethod]
		public void DeleteMessageReports(int clientID, int messageID)
		{
			try
			{
				// The recursive delete removes the message's whole directory, including its open,
				// click and unsubscribe records.
				Directory.Delete(Global.MessageDirectorys + "\\" + messageID.ToString(), true);
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
		}

		[WebMethod]
		public void DeleteMessageLinkReports(int clientID, int messageID, string link)
		{
			try
			{
				string trackFileName = Global.GetLinkFileName(messageID, link);
				// File.Delete does nothing if the file is absent, so only errors such as a missing
				// directory or denied access reach the log.
				File.Delete(trackFileName);
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
		}
		
	    [WebMethod]
		public void CreateMassageDirectory( string messageID)
		{
			// Both paths are normalized with GetFullPath, so a messageID such as ..\x resolves
			// outside the base and fails the prefix check before any directory is created.
			string baseDirectory = Path.GetFullPath(Global.MessageDirectorys + "\\");
			string messageDirectory = Path.GetFullPath(Global.MessageDirectorys + "\\" + messageID);
			if(!messageDirectory.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Invalid message ID", "messageID");
			Directory.CreateDirectory(messageDirectory);
		}

		[WebMethod]
		public MessageStatistics GetMessageStatistics(int clientID, int campaingID, int messageID) 
		{
			// Open and unsubscribe counts come from their own files, and clicks are summed over
			// all the remaining files in the same directory.
			string messageDir = Global.MessageDirectorys + "\\" + messageID.ToString() + "\\";

			MessageStatistics ms = new MessageStatistics();

			ms.OpenCount = Global.GetLinesCount(messageDir + "open.txt");
			ms.ClickCount = GetAllLinksClickCount(messageDir);
			ms.UnsubscribeCount = Global.GetLinesCount(messageDir + "unsubscribe.txt");
			ms.MessageID = messageID;
			return ms;
		}
		
		[WebMethod]
		public DataSet GetOpenReport(int clientID, int messageID, int top, int startID)
		{
			DataSet ds = new DataSet();
			// This holds lock(Connection) although only a file is read, so the report read is
			// serialized with database commands that use the same lock.
			lock(Connection)
			{
				try
				{
					ds.Tables.Add( GetReport(Global.MessageDirectorys + "\\" + messageID.ToString() + "\\open.txt", startID, top));
				}
				catch(Exception ex)
				{
					Log.Write(ex);
				}
				return ds;
			}
		}


	    [WebMethod]
		public string[] GetOpenEmailList(int clientID, int messageID)
		{
			string fileName = Global.MessageDirectorys + "\\" + messageID.ToString() + "\\open.txt";
			int linesCount =  Global.GetLinesCount(fileName, "");


            string s;
			int i = 0;
			// The array is sized from a line count taken before the file is read. Each line's
			// second tab-separated field, the email that rp.aspx writes, fills one slot.
			string[] emails = new string[linesCount];
			try
			{
	           
				if(File.Exists(fileName))
				{
					using(StreamReader SR=new StreamReader(fileName))
					{
						while((s=SR.ReadLine())!=null)
						{
							emails[i++] = s.Split(new char[]{'\t'})[1];
						}
						SR.Close();
					}
				}
				
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
			return emails;
		}

	    [WebMethod]
		public int GetLinkClickCount(int clientID, int campaingID, int messageID, string link) 
		{
			string trackFileName = Global.GetLinkFileName(messageID, link);
			return Global.GetLinesCount(trackFileName);
		}

		public int GetAllLinksClickCount(string messageDirectory)
		{
			int count = 0;
			DirectoryInfo dir = new DirectoryInfo(messageDirectory);
			// A missing directory yields a count of zero rather than an exception.
			FileInfo[] Files = dir.Exists ? dir.GetFiles() : new FileInfo[0];
			for (int i = 0; i < Files.Length; i++)
			{
				// Names are compared case-sensitively, so any file not named exactly open.txt or
				// unsubscribe.txt counts as a link file.
				if(Files[i].Name != "open.txt" && Files[i].Name != "unsubscribe.txt")
				{
					count+= Global.GetLinesCount(messageDirectory + "\\" + Files[i].Name);
				}
			}
			return count;

		}

		[WebMethod]
		public DataSet GetLinkReport(int clientID, int messageID, string link, int top, int startID)
		{
			DataSet ds = new DataSet();
			string trackFileName;

			// "Unsubscribe" is the url value that rp.aspx sets for t=3, and it is mapped here to
			// unsubscribe.txt instead of a link file.
			if(link == "Unsubscribe")
				trackFileName = Global.MessageDirectorys + "\\" + messageID.ToString() + "\\unsubscribe.txt";
			else
				trackFileName = Global.GetLinkFileName(messageID, link);
			
			try
			{
				ds.Tables.Add(GetReport(trackFileName, startID, top));
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
			return ds;
		}
		

		[WebMethod]
		public string[] GetLinkEmailList(int clientID, int messageID, string link)
		{
			string trackFileName = Global.GetLinkFileName(messageID, link);
			int linesCount =  Global.GetLinesCount(trackFileName);


			string s;
			int i = 0;
			string[] emails = new string[linesCount];
			try
			{
	           
				if(File.Exists(trackFileName))
				{
					using(StreamReader SR=new StreamReader(trackFileName))
					{
						while((s=SR.ReadLine())!=null)
						{
							emails[i++] = s.Split(new char[]{'\t'})[1];
						}
						SR.Close();
					}
				}
				
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
			return emails;
		}
			
		public DataTable GetReport(string fileName, int startId, int top)
		{	
			
			DataTable tbl =new DataTable ( );
			CreateColumnsTableField(tbl);
				
			int cont=0;


			try
			{
				if(File.Exists(fileName))
				{
					string s;
					StreamReader SR=new StreamReader(fileName);
					while((s=SR.ReadLine())!=null && cont < top + startId)
					{
						try
						{
							if(cont>=startId)
							{
								string[] ss=s.Split(new char[]{'\t'});
								int j=1;
								int i;
								DataRow row = tbl.NewRow();
								row[0]=cont+1;
								// Copies the first Global.ColumnCount fields into columns 1
								// onward. A line with fewer fields throws, is logged and is
								// neither added nor counted, so the next line takes its number.
								for(i=0;i<Global.ColumnCount;i++)
									row[j++]=ss[i];
								
								tbl.Rows.Add(row);
							}
							cont++;
						}
						catch(Exception ex)
						{
							Log.Write(ex);
						}
					}
					SR.Close();
				}
			}
			catch(Exception ex)
			{
				Log.Write(ex);
			}
			
			return tbl;
		}

		[WebMethod]
		public void ConfirmUnsubscribedEmails(int clientID, int messageID, string[] unsubscribedEmails)
		{
			string updateCmd = "UPDATE Track SET Unsubscribed = ? where ClientID = ? AND MessageID = ? AND Email = ? AND Type = ? ";
			
			if(confUnsubCmd == null)
			{
				confUnsubCmd = new OleDbCommand(updateCmd, Connection);
				confUnsubCmd.Parameters.Add("Unsubscribe", OleDbType.Boolean);
				confUnsubCmd.Parameters.Add("ClientID", OleDbType.Integer);
				confUnsubCmd.Parameters.Add("MessageID", OleDbType.Integer);
				confUnsubCmd.Parameters.Add("Email", OleDbType.VarChar);
				confUnsubCmd.Parameters.Add("Type", OleDbType.Char);
			}
			
			confUnsubCmd.Parameters["Unsubscribe"].Value = true;
			confUnsubCmd.Parameters["ClientID"].Value = clientID;
			confUnsubCmd.Parameters["MessageID"].Value = messageID;
			confUnsubCmd.Parameters["Type"].Value = "3";	// 3 - Unsubscribe type
			
			// Client, message and type are set once, and only Email changes per pass. Each email
			// is updated on its own, so one failure is logged without stopping the rest.
			for(int i = 0; i < unsubscribedEmails.Length; i++)
			{
				try
				{
					confUnsubCmd.Parameters["Email"].Value = unsubscribedEmails[i];
					lock(Connection)
					{
						confUnsubCmd.ExecuteNonQuery();
					}
				}
				catch(Exception ex)
				{
					Log.Write(ex);
				}
			}
		}


		private void CreateColumnsTableField(DataTable dataTable)
		{
			DataColumn column;
			// Column 0 holds the row number set by GetReport. The rest receive the record fields
			// in file order, matching the date, email, IP, country and platform that rp.aspx
			// writes.
			column = dataTable.Columns.Add("ID",   typeof(System.String));
			column.DefaultValue="";
			column = dataTable.Columns.Add("Date",   typeof(System.String));
			column.DefaultValue="";
			column = dataTable.Columns.Add("Email",   typeof(System.String));
			column.DefaultValue="";
			column = dataTable.Columns.Add("IP",   typeof(System.String));
			column.DefaultValue="";
			column = dataTable.Columns.Add("Country",   typeof(System.String));
			column.DefaultValue="";
			column = dataTable.Columns.Add("OS",   typeof(System.String));
			column.DefaultValue="";
		}
	}

	public class ShortCampaignData
	{
		public	string ID;
		public	string Name;	
	}

	/// <summary>
	/// GetMessageStatistics returns this type and serializes it to callers as its web method
	/// result.
	/// </summary>
	public class MessageStatistics
	{
		public int MessageID;
		public int OpenCount;
		public int ClickCount;
		public int UnsubscribeCount;
	}
}
