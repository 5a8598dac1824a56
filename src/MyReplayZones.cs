/*
 * Serves stored zone and mirror files from the Zones folder under WiRNSMain.aPath as raw HTTP/1.1
 * responses built by hand. The host reads the Get* methods to learn the capability value, version
 * value and URL prefixes to route to this plugin, then passes each matching request to
 * HandleMessage along with its socket. A getmirror2.pl request names a zone whose ".txt" body and
 * ".info" header file are sent back, and a 304 is sent when the client's If-None-Match equals the
 * stored ETag. Any other path is read under "/mirror/" as a raw file with its own ".info" header
 * file, and errors become 400, 404, 490 or 500 replies.
 */
namespace WiRNS
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Net.Sockets;
	using WiRNS.Logger;
	
	/// <summary>
	/// This plugin serves the stored zone and mirror data files to the client.
	/// </summary>
	public class MyReplayZones
	{
		private static int CAP_HANDLES_GET = 2;
		private static int VERSION_HANDLES_HTTP11 = 11;
	
		//Method to specify the capabilities of this plugin
		public int GetHTTPCapabilities()
		{
			return CAP_HANDLES_GET;
		}
	
		public int GetHTTPVersion()
		{
			return VERSION_HANDLES_HTTP11;
		}
	
		/// <summary>
		/// Only the getmirror2.pl path is matched exactly in HandleMessage; every other request
		/// that reaches this plugin is treated as a "/mirror/" file path.
		/// </summary>
		public string[] GetHTTPRequests()
		{
			string[] ret = new string[2];
			ret[0] = "/cgi-bin/2.0/getmirror2.pl";
			ret[1] = "/mirror/";
			return ret;
		}
		
		/// <summary>
		/// The setters keep nothing, so the values the host passes in have no effect on this
		/// plugin.
		/// </summary>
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
	
		//Method to implement the plugin.  This method reads the requested data files and passes the response back to the client.
		public byte[] HandleMessage(string message, byte[] data, Socket handler)
		{
			// Get the remote host's IP Address
			string remoteHost = handler.RemoteEndPoint.ToString();
			if (remoteHost.IndexOf(":") >= 0)
			{
				remoteHost = remoteHost.Substring(0,remoteHost.IndexOf(":"));
			}
			string remoteText = "";
			if (remoteHost.Length > 0)
			{
				remoteText = " for " + remoteHost;
			}
			
			// The "r" format gives the RFC 1123 date form used in every Date header below.
			string serverTime = String.Format("{0:r}",DateTime.Now.ToUniversalTime());
			byte[] retBuffer;
			
			//Try to parse messages and create a response
			try
			{
				retBuffer = new byte[0];
				byte[] messageBuffer = new byte[0];
				string messageInfo = "";
				string messageHeader = "";
				string messageName = null;
				string messageETag = null;
				
				// Splitting on '\n' alone leaves a trailing '\r' on each line, which the header
				// loop relies on.
				string[] lines = message.Split('\n');
				string[] requestElements = lines[0].Split(' ');
				string[] requestUrlParts = requestElements[1].Split('?');
				if (requestUrlParts[0] == "/cgi-bin/2.0/getmirror2.pl")
				{
					// A URL without '?' has no second part, so this throws and ends in the 500
					// reply.
					string[] parameters = requestUrlParts[1].Split('=');
					if (parameters[0] == "name")
					{
						messageHeader = WiRNSMain.aPath + "\\Zones\\" + parameters[1] + ".txt";
						messageInfo = WiRNSMain.aPath + "\\Zones\\" + parameters[1] + ".info";
						
						//Serve only files inside the Zones folder
						if (File.Exists(messageHeader) && File.Exists(messageInfo) &&
							Path.GetFullPath(messageHeader).StartsWith(Path.GetFullPath(WiRNSMain.aPath + "\\Zones\\"), StringComparison.Ordinal))
						{
							string sContent = WiRNSMain.ReadFile(messageHeader, true);
							
							if (sContent != null)
								messageBuffer = Encoding.Default.GetBytes(sContent);
							
							messageInfo = WiRNSMain.ReadFile(messageInfo);
							
							WebHeaderCollection httpHeaders = new WebHeaderCollection();
							// Headers are read until the bare "\r" line that ends them.
							for (int i = 1; i < lines.Length; i++)
							{
								if (lines[i].Equals("\r"))
								{
									break;
								}
								if (lines[i].IndexOf(":") > 0)
								{
									string key = lines[i].Substring(0,lines[i].IndexOf(":"));
									// The value starts two characters after the colon, past ": ",
									// and drops the trailing '\r'; "Host: x\r" has its colon at 4,
									// so it gives Substring(6, 8-4-3) = "x".
									string val = lines[i].Substring(lines[i].IndexOf(":")+2, lines[i].Length-lines[i].IndexOf(":")-3).Replace("\0","");
									httpHeaders.Add(key,val);
								}
							}
							messageETag = httpHeaders.Get("If-None-Match");
						}
		
						// The name is kept even when the files are missing, so the not-found
						// branch picks the 490 reply, not the 404.
						messageName = parameters[1];
					}
					else
					{
						string content = "<HTML><HEAD><TITLE>400 Bad Request</TITLE></HEAD><BODY><H2>400 Bad Request</H2>Missing name parameter</BODY></HTML>";
						retBuffer = Encoding.Default.GetBytes(	"HTTP/1.1 400 Bad Request"+"\r\n"+
							"Date: "+serverTime+"\r\n"+
							"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"+"\r\n"+
							"Content-Length: "+content.Length+"\r\n"+
							"Connection: close"+"\r\n"+
							"Content-Type: text/html"+"\r\n"+
							"\r\n"+
							content);
						return retBuffer;
					}
				}
				else
				{
					// Removing the 8 characters of "/mirror/" turns "/mirror/a/b.dat" into
					// "a\b.dat" relative to the Zones folder.
					string mirrorFile = requestUrlParts[0].Remove(0,8).Replace('/','\\');
					
					//Content
					messageHeader = WiRNSMain.aPath + "\\Zones\\" + mirrorFile;
					
					//Headers
					messageInfo = WiRNSMain.aPath + "\\Zones\\" + mirrorFile + ".info";
					
					if (File.Exists(messageHeader) && File.Exists(messageInfo) &&
						Path.GetFullPath(messageHeader).StartsWith(Path.GetFullPath(WiRNSMain.aPath + "\\Zones\\"), StringComparison.Ordinal))
					{
						// Mirror files are read as raw bytes, while zone files go through ReadFile
						// and Encoding.Default.
						BinaryReader br = new BinaryReader( File.Open(messageHeader, FileMode.Open, FileAccess.Read) );
						messageBuffer = br.ReadBytes((int)br.BaseStream.Length);
						br.Close();
						messageInfo = WiRNSMain.ReadFile(messageInfo);
					}
				}
				
				// A reply is sent only when both the body and its header text are non-empty;
				// otherwise the not-found branch runs.
				if (messageBuffer.Length > 0 && messageInfo != null && messageInfo.Length > 0)
				{
					messageHeader = "HTTP/1.1 200 OK"+"\r\n"+
						"Date: "+serverTime+"\r\n";
					string[] infoLines = messageInfo.Replace("\r\n", "\n").Split('\n');
					
					for(int idx = 0; idx < infoLines.Length; idx++)
					{
						// The stored status line and Date are skipped so the fresh 200 status and
						// current date take their place; blank lines are dropped.
						if (!infoLines[idx].StartsWith("HTTP/") &&
							!infoLines[idx].StartsWith("Date:") &&
							infoLines[idx].Length > 0)
						{
							// The stored line has to read exactly "ETag: " plus the client's
							// If-None-Match value; messageETag is set only on the getmirror2.pl
							// path, so mirror requests never get a 304.
							if (infoLines[idx].StartsWith("ETag:") &&
								messageETag != null && infoLines[idx].Equals("ETag: " + messageETag))
							{
								WiRNSMain.WiRNSLogger.Log("[PLUGIN] MyReplayZones: Skipping " + messageName + " data" + remoteText + ".");
								retBuffer = Encoding.Default.GetBytes(	"HTTP/1.1 304 Not Modified" + "\r\n" +
									"Date: "+serverTime+"\r\n"+
									"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"+"\r\n"+
									"Content-Length: 0"+"\r\n"+
									"Content-Type: text/plain"+"\r\n"+
									"\r\n" );
								return retBuffer;
							}
							messageHeader += infoLines[idx] + "\r\n";
						}
					}
					
					messageHeader += "\r\n";
					
					//Convert message to bytes, store into header
					byte[] headerBuffer = new ASCIIEncoding().GetBytes(messageHeader);
					retBuffer = new byte[headerBuffer.Length + messageBuffer.Length];
					
					//Copy bytes into stream
					Array.Copy(headerBuffer, retBuffer, headerBuffer.Length);
					Array.Copy(messageBuffer, 0, retBuffer, headerBuffer.Length, messageBuffer.Length);
					
					if (messageName != null)
						WiRNSMain.WiRNSLogger.Log("[PLUGIN] MyReplayZones: Updating " + messageName + " data" + remoteText + ".");
				}
				else
				{
					WiRNSMain.WiRNSLogger.Log("[PLUGIN] MyReplayZones: " + requestElements[1] + " not found" + remoteText + ".");

					// Request came in through getmirror2.pl with a name parameter
					if (messageName != null)
					{
						// The 490 reply is for a name that was given but whose zone files are
						// missing.
						string content = "<HTML><HEAD><TITLE>490 Data Unavailable</TITLE></HEAD><BODY><H2>490 Data Unavailable</H2>Cannot find mirror directory /rns/server/docroot/mirror/" + messageName + "</BODY></HTML>";
						retBuffer = Encoding.Default.GetBytes(	"HTTP/1.1 490 Data Unavailable"+"\r\n"+
							"Date: "+serverTime+"\r\n"+
							"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"+"\r\n"+
							"Content-Length: "+content.Length+"\r\n"+
							"Content-Type: text/html"+"\r\n"+
							"\r\n"+
							content );
					}
					else
					{
						string content = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML 2.0//EN\">"+"\r\n"+
							"<HTML><HEAD>"+"\r\n"+
							"<TITLE>404 Not Found</TITLE>"+"\r\n"+
							"</HEAD><BODY>"+"\r\n"+
							"<H1>Not Found</H1>"+"\r\n"+
							"The requested URL "+requestUrlParts[0]+" was not found on this server.<P>"+"\r\n"+
							"<HR>"+"\r\n"+
							"<ADDRESS>RNS EPG Server (6.6.6) Server at server-0133.abn.replaytv.net Port 80</ADDRESS>"+"\r\n"+
							"</BODY></HTML>";

						retBuffer = Encoding.Default.GetBytes("HTTP/1.1 404 Not Found"+"\r\n"+
							"Date: "+serverTime+"\r\n"+
							"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"+"\r\n"+
							"Transfer-Encoding: chunked"+"\r\n"+
							"Content-Type: text/html; charset=iso-8859-1"+"\r\n"+
							"\r\n"+
							content.Length.ToString("X")+"\r\n"+content+"\r\n"+"0"+"\r\n"+"\r\n");
					}
				}
			}
			catch (Exception e)
			{	
				// Any exception, such as a malformed request line, ends in a 500 reply with an
				// empty body.
				WiRNSMain.DebugLogger.Log("MyReplayZones(): " + e);
				retBuffer = Encoding.Default.GetBytes(	"HTTP/1.1 500 Internal Error"+"\r\n"+
					"Date: "+serverTime+"\r\n"+
					"Server: RNS EPG Server (6.6.6) (Unix) mod_perl/1.29"+"\r\n"+
					"Content-Length: 0"+"\r\n"+
					"Content-Type: text/plain"+"\r\n"+
					"\r\n" );
			}

			//Return the buffer
			return retBuffer;
		}
	}
}
