namespace WiRNS
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Net.Sockets;
	using WiRNS.Logger;
	
	/// <summary>
	/// The server: it listens for clients and hands their requests to the plugin.
	/// </summary>
	public class WiRNSMain
	{
		//The folder that holds the program; the data files lie in its Zones folder
		public static string aPath = Path.GetDirectoryName(typeof(WiRNSMain).Assembly.Location);
		public static ConsoleLogger WiRNSLogger = new ConsoleLogger(Console.Out);
		public static ConsoleLogger DebugLogger = new ConsoleLogger(Console.Error);
		
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 80;
			TcpListener listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			WiRNSLogger.Log("WiRNS: Listening on port " + port + ".");
			
			MyReplayZones plugin = new MyReplayZones();
			while (true)
			{
				Socket handler = listener.AcceptSocket();
				try
				{
					//Receive the request line and headers, up to the blank line
					string message = "";
					byte[] buffer = new byte[4096];
					int count = 1;
					while (count > 0 && message.IndexOf("\r\n\r\n") < 0)
					{
						count = handler.Receive(buffer);
						message += Encoding.ASCII.GetString(buffer, 0, count);
					}
					
					foreach (string request in plugin.GetHTTPRequests())
					{
						if (message.StartsWith("GET " + request))
						{
							handler.Send(plugin.HandleMessage(message, new byte[0], handler));
							break;
						}
					}
				}
				catch (SocketException e)
				{
					DebugLogger.Log("WiRNSMain(): " + e);
				}
				handler.Close();
			}
		}
		
		//Returns the file's whole text, or null where it can't be read
		public static string ReadFile(string fileName, bool flag = false)
		{
			try
			{
				return File.ReadAllText(fileName, Encoding.Default);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
