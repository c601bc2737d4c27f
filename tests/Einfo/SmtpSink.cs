/*
 * Records an SMTP conversation for tests that need a mail server. The constructor listens on a
 * loopback port chosen by the system and starts a background thread that accepts one client. Serve
 * answers each command with a success code and collects message lines after DATA until a lone dot.
 * It stops at QUIT or when the client closes the connection. Read Received only after the client
 * has sent its mail.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests.Einfo
{
	/// <summary>An SMTP server on 127.0.0.1 that takes one session and keeps what the client sent.</summary>
	internal sealed class SmtpSink : IDisposable
	{
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly StringBuilder _received = new StringBuilder();
		private readonly Thread _thread;

		public SmtpSink()
		{
			_listener.Start();
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		/// <summary>The client's lines, once it has quit.</summary>
		public string Received
		{
			// Waits at most ten seconds for the session to end; after that, whatever has arrived
			// so far is returned.
			get { _thread.Join(10000); return _received.ToString(); }
		}

		private void Serve()
		{
			using (TcpClient client = _listener.AcceptTcpClient())
			using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
			using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
			{
				writer.WriteLine("220 sink");
				bool bData = false;
				string sLine;
				while ((sLine = reader.ReadLine()) != null)
				{
					// Every line is kept, whether a command or part of the message body, including
					// the closing dot and QUIT.
					_received.AppendLine(sLine);
					if (bData)
					{
						if (sLine == ".")
						{
							bData = false;
							writer.WriteLine("250 queued");
						}
					}
					else if (sLine.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
					{
						bData = true;
						writer.WriteLine("354 go on");
					}
					else if (sLine.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
					{
						writer.WriteLine("221 bye");
						break;
					}
					else
						writer.WriteLine("250 ok");
				}
			}
		}

		public void Dispose()
		{
			_listener.Stop();
		}
	}
}
