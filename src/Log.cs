/*
 * Appends timestamped, tab-separated lines to one text log file. Init must run first to set the
 * path, because every Write overload both locks on that path string and opens the file in append
 * mode.
 */
using System;
using System.IO;
using System.Web;

namespace track
{
	public class Log
	{
		public static string LogFileName ;

		/// <summary>
		/// The path is plain concatenation, so Init("C:\app") gives C:\app\Log.txt, and a trailing
		/// backslash on the argument doubles the separator.
		/// </summary>
		public static void Init(string LocalDirectory) => LogFileName  = LocalDirectory + "\\Log.txt";

		public static void Write(String log) {
			// Each call opens, writes and closes the file before leaving the lock, so callers that
			// pass through this lock do not interleave within a line.
			lock(LogFileName)
			{
				using(StreamWriter SW=new StreamWriter(LogFileName, true))
				{
					SW.WriteLine(string.Format("{0}\t{1}", DateTime.Now, log));
					SW.Close();
				}
			}
		}

		public static void Write(String msg, Exception ex) {
			lock(LogFileName)
			{
				using(StreamWriter SW=new StreamWriter(LogFileName, true))
				{
					SW.WriteLine(string.Format("{0}\t{1}\r\n{2}", DateTime.Now, msg, ex.ToString()));
					SW.Close();
				}
			}
		}

		public static void Write(Exception ex) {
			lock(LogFileName)
			{
				using(StreamWriter SW=new StreamWriter(LogFileName, true))
				{
					SW.WriteLine(string.Format("{0}\t{1}", DateTime.Now, ex.ToString()));
					SW.Close();
				}
			}
		}

		public static void Write(Exception ex, HttpRequest Request) {
			lock(LogFileName)
			{
				using(StreamWriter SW=new StreamWriter(LogFileName, true))
				{
					SW.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now, ex.ToString(), Request.QueryString ));
					SW.Close();
				}
			}
		}
	}
}
