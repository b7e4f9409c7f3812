/*
 * Answers HTTP requests for two path prefixes, listed by GetHTTPRequests, and builds each
 * response, headers included, as one raw byte array. HandleMessage reads the path from the request
 * line. The getsw.pl path returns a manifest file picked by the client's Replay-Serial-Number
 * header, then renames that file. Any other path is served as a file from under WiRNSMain.aPath.
 * The four setters do nothing, and any exception inside HandleMessage becomes an empty 500
 * response.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;

namespace WiRNS
{
	public class MySoftwareUpdate
	{
		private static int CAP_HANDLES_GET = 0x2;
		private static int VERSION_HANDLES_HTTP11 = 0xB;
		
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}
		public String[] GetHTTPRequests()
		{
			string[] ret = new String[2];
			ret[0] = "/cgi-bin/2.0/getsw.pl";
			ret[1] = "/swupdate/";
			return ret;
		}
		public void SetRNSIP(string rnsip)
		{
		}
		public void SetRNSPort(int rnsport)
		{
		}
		public void SetDelimeter(string delimeter)
		{
		}
		public void SetDBDSN(string dsn)
		{
		}
		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			string remip = handler.RemoteEndPoint.ToString();
			if(remip.IndexOf(":") >= 0)
				remip = remip.Substring(0,remip.IndexOf(":"));
			string remstr = "";
			if(remip.Length > 0)
				remstr = " for "+remip;
			byte[] fullout = new byte[0];
			long fileLength = 0;
			// The "r" format gives the RFC 1123 date form used in every Date header below.
			string dateString = String.Format("{0:r}", DateTime.Now.ToUniversalTime());
			try
			{
				// For "GET /cgi-bin/2.0/getsw.pl?a=1 HTTP/1.1", xparse[0] is
				// "/cgi-bin/2.0/getsw.pl". A request line with no space throws here and leads to
				// the 500 response.
				string[] headers = message.Split('\n');
				string[] firstheader = headers[0].Split(' ');
				string[] xparse = firstheader[1].Split('?');
				
				if(xparse[0] == "/cgi-bin/2.0/getsw.pl")
				{
					
					string swfile = WiRNSMain.GetExists(GetSerialNumber(headers),"swupdate", false);
					
					string manifest = null;
					
					if(swfile != null) {
						manifest = WiRNSMain.ReadFile(swfile, true);
					}
					  
					if(manifest != null)
					{
						WiRNSMain.WiRNSLogger.Log("[PLUGIN] MySoftwareUpdate using swupdate from file '"+swfile+"'"+remstr);
						string strHeader = "HTTP/1.1 200 OK\r\nDate: "+dateString+"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nContent-Length: "+
							manifest.Length+"\r\nContent-Type: text/plain\r\n\r\n";
						fullout = Encoding.Default.GetBytes(strHeader + manifest);
						int ut = WiRNSMain.UnixTime(DateTime.Now);
						// Moving the manifest to a name with a Unix-time suffix means the same
						// file path is absent on the next request.
						File.Move(swfile, swfile + "." + ut);
						WiRNSMain.WiRNSLogger.Log("[PLUGIN] MySoftwareUpdate renamed '"+swfile+"' to 'swupdate."+ut+"'"+remstr);
					} else {
						WiRNSMain.WiRNSLogger.Log("[PLUGIN] MySoftwareUpdate - swupdate file not found.  Blocking software update attempts"+remstr);
						// With no manifest the client gets a 304 and an empty body instead of an
						// update.
						string fout = "HTTP/1.1 304 Not Modified\r\nDate: "+dateString+"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nContent-Length: 0\r\nContent-Type: text/plain\r\n\r\n";
						fullout = Encoding.Default.GetBytes(fout);
					}
				} else { 
					string strFile = xparse[0].Replace('/', Path.DirectorySeparatorChar);
					// Only paths whose full resolved form starts with the full aPath plus a
					// separator are served, so ".." segments that resolve outside it go to the 404
					// branch.
					string mypath = Path.GetFullPath(WiRNSMain.aPath+strFile);
					if(mypath.StartsWith(Path.GetFullPath(WiRNSMain.aPath+Path.DirectorySeparatorChar)) && File.Exists(mypath))
					{
						BinaryReader srb = new BinaryReader(File.Open(mypath, FileMode.Open, FileAccess.Read));
						fileLength = srb.BaseStream.Length;
						
						// A file longer than int.MaxValue makes the checked cast throw, which is
						// answered with a 500.
						data = srb.ReadBytes(checked((int)fileLength));
						srb.Close();
						
						string addHeaders = WiRNSMain.ReadFile(mypath+".info");
						if(addHeaders != null && addHeaders.Length > 0)
						{
							string tmpout = "HTTP/1.1 200 OK\r\nDate: "+dateString+"\r\n";
							string[] addHeaderList = addHeaders.Replace("\r\n","\n").Split('\n');
							for(int i = 0; i < addHeaderList.Length; i++)
							{
								if(!addHeaderList[i].StartsWith("HTTP/") && !addHeaderList[i].StartsWith("Date:") && addHeaderList[i].Length > 0)
									tmpout += addHeaderList[i]+"\r\n";
							}
							tmpout += "\r\n";
							byte[] writeByte = new ASCIIEncoding().GetBytes(tmpout);
							fullout = new byte[writeByte.Length + data.Length];
							Array.Copy(writeByte, fullout, writeByte.Length);
							Array.Copy(data, 0, fullout, writeByte.Length, data.Length);
						}
						else
						{
							// Without .info, the body is written as a single chunk: an 8-digit
							// lowercase hex length, the data, then the zero-length terminator. For
							// example, 300 bytes gives "0000012c\r\n".
							byte[] fixbytes = Encoding.Default.GetBytes(WiRNSMain.HTTP11Header);
							byte[] endbyte = Encoding.Default.GetBytes("\r\n0\r\n\r\n");
							byte[] fsbytes = Encoding.Default.GetBytes(getPaddedHex(fileLength).ToLower()+"\r\n");
							fullout = new byte[fixbytes.Length + fsbytes.Length + data.Length + endbyte.Length];
							Array.Copy(fixbytes, fullout, fixbytes.Length);
							Array.Copy(fsbytes, 0, fullout, fixbytes.Length, fsbytes.Length);
							Array.Copy(data, 0, fullout, fixbytes.Length+fsbytes.Length, data.Length);
							Array.Copy(endbyte, 0, fullout, fixbytes.Length+fsbytes.Length+data.Length, endbyte.Length);
						}
					}
					else
					{
						WiRNSMain.WiRNSLogger.Log("[PLUGIN] MySoftwareUpdate '"+mypath+"' not found"+remstr);
						string error404 = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML 2.0//EN\">\r\n<HTML><HEAD>\r\n<TITLE>404 Not Found</TITLE>\r\n</HEAD><BODY>\r\n<H1>Not Found</H1>\r\nThe requested URL "+xparse[0]+" was not found on this server.<P>\r\n<HR>\r\n<ADDRESS>RNS EPG Server (6.6.6) Server at server-0133.abn.replaytv.net Port 80</ADDRESS>\r\n</BODY></HTML>";
						// Returns at once, so the shared return of fullout is skipped.
						return Encoding.Default.GetBytes("HTTP/1.1 404 Not Found\r\nDate: "+dateString+"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nTransfer-Encoding: chunked\r\nContent-Type: text/html; charset=iso-8859-1\r\n\r\n"+error404);
					}
				}
			}
			catch(Exception ex)
			{
				WiRNSMain.DebugLogger.Log("MySoftwareUpdate(): "+ex);
				return Encoding.Default.GetBytes("HTTP/1.1 500 Internal Error\r\nDate: "+dateString+"\r\nServer: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29\r\nContent-Length: 0\r\nContent-Type: text/plain\r\n\r\n");
			}
			return fullout;
		}
		private static string getPaddedHex(int l) {
			return getPaddedHex((long)l);
		}
		/// <summary>
		/// Pads to 8 hex digits, so 255 becomes "000000FF". Values needing more digits are left as
		/// they are.
		/// </summary>
		private static string getPaddedHex(long l) {
			string s = l.ToString("X");
			for (int i=8-s.Length;i>0;i--) {
				s="0"+s;
			}
			return s;
		}
		/// <summary>
		/// The last header containing the name wins. The value is the text between the first and
		/// second colon, and the result is "" when no header matches.
		/// </summary>
		private string GetSerialNumber(string[] headers)
		{
			string sn = "";
			for(int i = 0; i < headers.Length; i++)
			{
				if(headers[i].IndexOf("Replay-Serial-Number") >= 0)
				{
					string[] items = headers[i].Split(':');
					sn = items[1].Trim();
				}
			}
			return sn;
		}
	}
}
