namespace WiRNS.Logger
{
	using System;
	using System.IO;
	
	/// <summary>
	/// A log of the server: each line goes to the writer it was made with.
	/// </summary>
	public class ConsoleLogger
	{
		private TextWriter writer;
		
		public ConsoleLogger(TextWriter writer)
		{
			this.writer = writer;
		}
		
		public void Log(string message)
		{
			writer.WriteLine(String.Format("{0:s} {1}", DateTime.Now, message));
		}
	}
}
