using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Redirect
{
	/// <summary>
	/// The local HTTP proxy: while it runs the system proxy points at it, and each request is
	/// handed on to the local game server and logged in the form.
	/// </summary>
	public class ProxyController
	{
		int proxyPort = 8888;
		string serverAddress = "127.0.0.1";
		int serverPort = 8000;

		// ISO-8859-1 keeps every byte of a header as it is.
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		Form1 form;
		TcpListener listener;

		public ProxyController(Form1 form)
		{
			this.form = form;
		}

		public void StartProxy()
		{
			listener = new TcpListener(IPAddress.Loopback, proxyPort);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();

			int errorCode;
			if(!ProxyMethods.SetProxySettings(true, "127.0.0.1:" + proxyPort, "<-loopback>", null, false, out errorCode))
			{
				throw new Exception("Could not set system proxy settings. Error code: " + errorCode);
			}
		}

		/// <summary>
		/// Does not wait for workers: one may be waiting in AddText for the UI thread that calls this.
		/// </summary>
		public void Stop()
		{
			if(listener != null)
			{
				listener.Stop();
			}

			int errorCode;
			if(!ProxyMethods.SetProxySettings(false, null, "<-loopback>", null, true, out errorCode))
			{
				throw new Exception("Could not clear system proxy settings. Error code: " + errorCode);
			}
		}

		void Accept()
		{
			while(true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch
				{
					// the listener was stopped
					return;
				}
				new Thread(() => HandleClient(client)) { IsBackground = true }.Start();
			}
		}

		void HandleClient(TcpClient client)
		{
			string url = "";
			try
			{
				using(client)
				using(TcpClient server = new TcpClient())
				{
					NetworkStream clientStream = client.GetStream();
					string requestLine = ReadLine(clientStream);
					url = requestLine.Split(' ')[1];

					StringBuilder request = new StringBuilder(requestLine + "\r\n");
					long length = 0;
					string line;
					while((line = ReadLine(clientStream)) != "")
					{
						string name = line.Split(':')[0].Trim().ToLower();
						if(name == "content-length")
						{
							length = long.Parse(line.Substring(line.IndexOf(':') + 1).Trim());
						}
						if(name != "connection" && name != "proxy-connection")
						{
							request.Append(line + "\r\n");
						}
					}
					request.Append("Connection: close\r\n\r\n");

					server.Connect(serverAddress, serverPort);
					NetworkStream serverStream = server.GetStream();
					byte[] bytes = Latin1.GetBytes(request.ToString());
					serverStream.Write(bytes, 0, bytes.Length);
					Copy(clientStream, serverStream, length);

					string status = ReadLine(serverStream);
					Log("(" + status.Substring(status.IndexOf(' ') + 1) + ") " + url);
					bytes = Latin1.GetBytes(status + "\r\n");
					clientStream.Write(bytes, 0, bytes.Length);
					serverStream.CopyTo(clientStream);
				}
			}
			catch(Exception e)
			{
				Log("(Error: " + e.Message + ") " + url);
			}
		}

		void Log(string text)
		{
			try
			{
				form.AddText(text);
			}
			catch
			{
				// the form is gone
			}
		}

		/// <summary>
		/// Reads one line byte by byte, so nothing after it is taken from the stream.
		/// </summary>
		static string ReadLine(NetworkStream stream)
		{
			StringBuilder line = new StringBuilder();
			int b;
			while((b = stream.ReadByte()) != '\n')
			{
				if(b == -1)
				{
					throw new Exception("Connection closed");
				}
				line.Append((char)b);
			}
			return line.ToString().TrimEnd('\r');
		}

		static void Copy(NetworkStream from, NetworkStream to, long length)
		{
			byte[] buffer = new byte[8192];
			int read;
			while(length > 0 && (read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0)
			{
				to.Write(buffer, 0, read);
				length -= read;
			}
		}
	}
}
