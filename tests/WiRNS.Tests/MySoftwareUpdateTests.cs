/*
 * Runs the MySoftwareUpdate plug-in's HandleMessage on hand-written HTTP requests and checks the
 * raw reply text. Each test points the static WiRNSMain.aPath at a new temporary folder, writes
 * serial or swupdate files into it, and then calls Handle.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace WiRNS
{
	public class MySoftwareUpdateTests
	{
		/// <summary>
		/// Port 0 lets the OS choose a free port. The client connection makes AcceptSocket return a
		/// real connected socket to pass as the handler. The listener is stopped once that single
		/// connection is accepted.
		/// </summary>
		private static string Handle(string request)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using(TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
			using(Socket handler = listener.AcceptSocket())
			{
				listener.Stop();
				byte[] data = Encoding.ASCII.GetBytes(request);
				return Encoding.Default.GetString(new MySoftwareUpdate().HandleMessage(request, data, handler));
			}
		}
		private static string NewDataFolder()
		{
			// aPath is static and shared with the stub's file lookups, so each test needs its own
			// fresh folder.
			WiRNSMain.aPath = Directory.CreateTempSubdirectory().FullName;
			return WiRNSMain.aPath;
		}

		[Fact]
		public void UpdateCheckServesManifestOnceThenNotModified()
		{
			string unit = Directory.CreateDirectory(Path.Combine(NewDataFolder(), "RTV1")).FullName;
			// The folder name matches the X-Replay-Serial-Number header, and "manifest\n" is 9
			// bytes, which gives the expected Content-Length of 9.
			File.WriteAllText(Path.Combine(unit, "swupdate"), "manifest\n");
			string check = "GET /cgi-bin/2.0/getsw.pl?version=1 HTTP/1.1\r\nX-Replay-Serial-Number: RTV1\r\n\r\n";

			string reply = Handle(check);
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", reply);
			Assert.Contains("\r\nContent-Length: 9\r\n", reply);
			Assert.EndsWith("\r\n\r\nmanifest\n", reply);
			// Exactly one file must remain, with a numeric suffix, so the manifest is expected to
			// be renamed rather than copied; that is why the second check gets 304.
			Assert.Matches(new Regex(@"swupdate\.\d+$"), Assert.Single(Directory.GetFiles(unit)));
			Assert.StartsWith("HTTP/1.1 304 Not Modified\r\n", Handle(check));
		}

		[Fact]
		public void UnparsableUpdateCheckGets500()
		{
			// The serial header has no colon and the URL has no query.
			Assert.StartsWith("HTTP/1.1 500 ", Handle("GET /cgi-bin/2.0/getsw.pl HTTP/1.1\r\nX-Replay-Serial-Number RTV1\r\n\r\n"));
		}

		[Fact]
		public void UpdateFilesChunkedWithInfoHeadersOrNotFound()
		{
			string folder = Directory.CreateDirectory(Path.Combine(NewDataFolder(), "swupdate", "5204")).FullName;
			File.WriteAllText(Path.Combine(WiRNSMain.aPath, "..", "outside.gz"), "secret");
			File.WriteAllText(Path.Combine(folder, "a.gz"), "ABCDEFGHIJ");
			File.WriteAllText(Path.Combine(folder, "b.gz"), "abc");
			File.WriteAllText(Path.Combine(folder, "b.gz.info"), "HTTP/1.1 200 OK\r\nDate: old\r\nContent-Length: 3\r\n");

			// a.gz has no .info file, so the stub's chunked header is expected. Its 10 bytes give
			// the 8-digit hex size 0000000a, followed by the closing zero chunk.
			Assert.Equal(WiRNSMain.HTTP11Header + "0000000a\r\nABCDEFGHIJ\r\n0\r\n\r\n", Handle("GET /swupdate/5204/a.gz HTTP/1.1\r\n\r\n"));
			string reply = Handle("GET /swupdate/5204/b.gz HTTP/1.1\r\n\r\n");
			// With b.gz.info present, the reply is expected to use its headers, with a fresh GMT
			// Date, and an unchunked body.
			Assert.Matches(new Regex("^HTTP/1.1 200 OK\r\nDate: [^\r]+GMT\r\nContent-Length: 3\r\n\r\nabc$"), reply);
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Handle("GET /swupdate/5204/c.gz HTTP/1.1\r\n\r\n"));
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Handle("GET /swupdate/../../outside.gz HTTP/1.1\r\n\r\n"));
		}
	}
}
