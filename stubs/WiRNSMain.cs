// Stand-in for the WiRNS server, which can't be had: only the members the MySoftwareUpdate plug-in calls,
// and a Main that serves the plug-in on a TCP port, one connection at a time.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WiRNS
{
	public class WiRNSLog
	{
		public void Log(string line)
		{
			Console.WriteLine(line);
		}
	}
	public class WiRNSMain
	{
		public static string aPath = "";
		public static string HTTP11Header = "HTTP/1.1 200 OK\r\nServer: WiRNS\r\nTransfer-Encoding: chunked\r\nContent-Type: application/octet-stream\r\n\r\n";
		public static WiRNSLog WiRNSLogger = new WiRNSLog();
		public static WiRNSLog DebugLogger = new WiRNSLog();

		public static string GetExists(string serial, string name, bool flag)
		{
			string path = Path.Combine(aPath, serial, name);
			return File.Exists(path) ? path : null;
		}
		public static string ReadFile(string path, bool flag = false)
		{
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
		public static int UnixTime(DateTime time)
		{
			return (int)new DateTimeOffset(time).ToUnixTimeSeconds();
		}
		public static void Main(string[] args)
		{
			aPath = args[0];
			MySoftwareUpdate plugin = new MySoftwareUpdate();
			TcpListener listener = new TcpListener(IPAddress.Any, int.Parse(args[1]));
			listener.Start();
			WiRNSLogger.Log("WiRNS serving '"+aPath+"' on port "+args[1]);
			while(true)
			{
				using(Socket handler = listener.AcceptSocket())
				{
					byte[] data = new byte[65536];
					Array.Resize(ref data, handler.Receive(data));
					string message = Encoding.ASCII.GetString(data);
					string[] firstheader = message.Split('\n')[0].Split(' ');
					foreach(string request in plugin.GetHTTPRequests())
					{
						if(firstheader.Length > 1 && firstheader[1].StartsWith(request))
						{
							handler.Send(plugin.HandleMessage(message, data, handler));
							break;
						}
					}
				}
			}
		}
	}
}
