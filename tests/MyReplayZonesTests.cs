/*
 * Tests call MyReplayZones.HandleMessage directly with hand-built GET requests, without going
 * through WiRNSMain's accept loop. Each test instance points the static WiRNSMain.aPath at a new
 * temporary folder holding Zones and Zones/a. It also opens a loopback connection, so
 * HandleMessage receives a real accepted socket. Dispose closes both sockets, stops the listener
 * and deletes the folder.
 */
namespace WiRNS.Tests
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Net.Sockets;
	using Xunit;
	
	/// <summary>
	/// The plugin's jobs, each through HandleMessage with a real loopback socket and data files in a temporary folder.
	/// </summary>
	public class MyReplayZonesTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port, which the constructor reads back from
		/// LocalEndpoint to connect the client.
		/// </summary>
		private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private TcpClient client = new TcpClient();
		private Socket handler;
		private string zones;
		
		public MyReplayZonesTests()
		{
			// aPath is static, so this assignment redirects every later file lookup by the plugin
			// into this test's own folder.
			WiRNSMain.aPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			zones = Path.Combine(WiRNSMain.aPath, "Zones");
			Directory.CreateDirectory(Path.Combine(zones, "a"));
			listener.Start();
			client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			handler = listener.AcceptSocket();
		}
		
		public void Dispose()
		{
			handler.Close();
			client.Close();
			listener.Stop();
			Directory.Delete(WiRNSMain.aPath, true);
		}
		
		private byte[] Get(string url, string headers = "")
		{
			// Every header passed in must end with CRLF, because the final CRLF only closes the
			// header block.
			string request = "GET " + url + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers + "\r\n";
			return new MyReplayZones().HandleMessage(request, new byte[0], handler);
		}
		
		private string GetText(string url, string headers = "")
		{
			// Decodes with the same Encoding.Default that WiRNSMain.ReadFile reads files with.
			return Encoding.Default.GetString(Get(url, headers));
		}
		
		private void StoreZone()
		{
			File.WriteAllText(Path.Combine(zones, "zone1.txt"), "zone text");
			// The stored status line says HTTP/1.0 and the stored date is 2001, so the expected
			// answer shows both being replaced while ETag and Content-Type are kept.
			File.WriteAllText(Path.Combine(zones, "zone1.info"), "HTTP/1.0 200 OK\r\nDate: Mon, 01 Jan 2001 00:00:00 GMT\r\nETag: \"z1\"\r\nContent-Type: text/plain\r\n");
		}
		
		[Fact]
		public void ZoneDataIsServedWithStoredHeadersAndFreshDate()
		{
			StoreZone();
			string response = GetText("/cgi-bin/2.0/getmirror2.pl?name=zone1");
			Assert.Matches("^HTTP/1.1 200 OK\r\nDate: [^\r]+ GMT\r\nETag: \"z1\"\r\nContent-Type: text/plain\r\n\r\nzone text$", response);
			Assert.DoesNotContain("2001", response);
		}
		
		[Fact]
		public void ZoneDataAnswersNotModifiedUnavailableAndBadRequest()
		{
			StoreZone();
			Assert.StartsWith("HTTP/1.1 304 Not Modified\r\n", GetText("/cgi-bin/2.0/getmirror2.pl?name=zone1", "If-None-Match: \"z1\"\r\n"));
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", GetText("/cgi-bin/2.0/getmirror2.pl?name=zone1", "If-None-Match: \"old\"\r\n"));
			Assert.StartsWith("HTTP/1.1 490 Data Unavailable\r\n", GetText("/cgi-bin/2.0/getmirror2.pl?name=zone2"));
			Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", GetText("/cgi-bin/2.0/getmirror2.pl?zone=zone1"));
			// Copies the zone files one level above Zones, so a name of ../zone1 would find them
			// if it were used as a path; the answer must still be 490.
			File.Copy(Path.Combine(zones, "zone1.txt"), Path.Combine(WiRNSMain.aPath, "zone1.txt"));
			File.Copy(Path.Combine(zones, "zone1.info"), Path.Combine(WiRNSMain.aPath, "zone1.info"));
			Assert.StartsWith("HTTP/1.1 490 Data Unavailable\r\n", GetText("/cgi-bin/2.0/getmirror2.pl?name=../zone1"));
		}
		
		[Fact]
		public void MirrorFileIsServedAsItIsOrNotFound()
		{
			// Arbitrary bytes that the response body must return unchanged, byte for byte.
			byte[] data = { 0x00, 0xFF, 0x41, 0x0D, 0x0A, 0x80 };
			File.WriteAllBytes(Path.Combine(zones, "a", "b.bin"), data);
			File.WriteAllText(Path.Combine(zones, "a", "b.bin.info"), "HTTP/1.1 200 OK\r\nContent-Length: 6\r\n");
			byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nDate: ");
			byte[] response = Get("/mirror/a/b.bin");
			Assert.Equal(header, new ArraySegment<byte>(response, 0, header.Length));
			// Everything before the last six bytes is the header block, which must end with the
			// stored Content-Length and a blank line.
			Assert.EndsWith("\r\nContent-Length: 6\r\n\r\n", Encoding.ASCII.GetString(response, 0, response.Length - data.Length));
			Assert.Equal(data, new ArraySegment<byte>(response, response.Length - data.Length, data.Length));
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", GetText("/mirror/a/c.bin"));
			File.Copy(Path.Combine(zones, "a", "b.bin"), Path.Combine(WiRNSMain.aPath, "b.bin"));
			File.Copy(Path.Combine(zones, "a", "b.bin.info"), Path.Combine(WiRNSMain.aPath, "b.bin.info"));
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", GetText("/mirror/../b.bin"));
		}
		
		[Fact]
		public void UnparsableRequestAnswersInternalError()
		{
			// A getmirror2 request with no query string at all must produce a 500 answer.
			Assert.StartsWith("HTTP/1.1 500 Internal Error\r\n", GetText("/cgi-bin/2.0/getmirror2.pl"));
		}
	}
}
