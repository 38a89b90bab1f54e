/*
 * Exercises the proxy end to end. Each test gets a fresh temporary folder holding game.swf, may
 * start a Python stub server on port 8000, and opens Form1 on its own STA thread. The tests drive
 * the form through Invoke, message boxes and Program.Main's /close and /reset switches. Assertions
 * read the real current-user registry key and the form's log text box. Dispose closes any open
 * form, kills the server and deletes the folder, so every test starts from the same state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Redirect.Tests
{
	// One class, so the tests that share the proxy port and the registry key run one at a time.
	public class RedirectTests : IDisposable
	{
		const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
		/// <summary>
		/// The folder four levels above the test binaries; it holds server.py and is put in front
		/// of PATH by the cache test.
		/// </summary>
		static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/");
		static readonly string NL = Environment.NewLine;

		/// <summary>
		/// A new random folder for each test instance, so tests never see each other's files.
		/// </summary>
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Process server;
		Form1 form;

		public RedirectTests()
		{
			// Windows always has this key; the start command makes it in Mono's registry.
			Registry.CurrentUser.CreateSubKey(KeyPath).Close();
			Directory.CreateDirectory(folder + "/www.example.com");
			File.WriteAllText(folder + "/www.example.com/game.swf", "hello");
		}

		public void Dispose()
		{
			if(form != null)
			{
				// Closing through /close also stops the proxy and clears the system settings that
				// later tests read.
				Close(form);
			}
			StopServer();
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ProxyHandsRequestsToTheLocalServerAndLogsThem()
		{
			StartServer();
			form = Open();
			// Opening the form starts the proxy, which points the system proxy at port 8888.
			Assert.Equal("127.0.0.1:8888", Setting("ProxyServer"));
			Assert.Equal("hello", Get("http://www.example.com/game.swf"));
			// The 404 status makes WebClient throw, but the proxy still logs the request.
			Assert.Throws<WebException>(() => Get("http://www.example.com/missing.swf"));

			// With the local server down the request is logged with its error; the next one works again.
			StopServer();
			// The proxy cannot connect to port 8000, so HandleClient logs an Error line and drops
			// the client without a response.
			Assert.Throws<WebException>(() => Get("http://www.example.com/down.swf"));
			StartServer();
			Assert.Equal("hello", Get("http://www.example.com/game.swf"));

			// The first line is whatever the form writes at start, followed by one line per
			// request in order. Newlines are normalized to \n so the pattern holds on any
			// platform.
			Assert.Matches("^[^\n]+\n\\(200 OK\\) http://www.example.com/game.swf\n\\(404 Not Found\\) http://www.example.com/missing.swf\n"
				+ "\\(Error: [^\n]+\\) http://www.example.com/down.swf\n\\(200 OK\\) http://www.example.com/game.swf\n$", Log(form).Replace(NL, "\n"));
		}

		[Fact]
		public void CloseSwitchClosesTheRunningCopyAndStopsItsProxy()
		{
			form = Open();
			Assert.Equal(1, Setting("ProxyEnable"));
			Close(form);
			// The listener has stopped, so a connection to the proxy port fails.
			Assert.False(Connects(8888));
			Assert.Equal(0, Setting("ProxyEnable"));
		}

		[Fact]
		public void PortInUseIsReportedAndClosingStillWorks()
		{
			// Holding port 8888 makes the proxy's listener fail to start, which the form reports
			// in a message box.
			TcpListener taken = new TcpListener(IPAddress.Loopback, 8888);
			taken.Start();
			try
			{
				form = Open();
				Assert.StartsWith("Error with proxy: ", Dialog());
				// Even with no proxy running, /close must still close the form.
				Close(form);
			}
			finally
			{
				taken.Stop();
			}
		}

		[Fact]
		public void ToolsCopyClearAndPinTheLog()
		{
			StartServer();
			form = Open();
			Get("http://www.example.com/game.swf");
			Assert.Throws<WebException>(() => Get("http://www.example.com/missing.swf"));

			Assert.Equal("Copied 1 404 Not Found URLs", Tool(form, "Copy all 404 Not Found URLs"));
			Assert.Equal("http://www.example.com/missing.swf" + NL, Clipboard(form));
			Assert.Equal("Copied 2 URLs", Tool(form, "Copy all URLs"));
			Assert.Equal("http://www.example.com/game.swf" + NL + "http://www.example.com/missing.swf" + NL, Clipboard(form));
			Assert.Equal("Copied all text", Tool(form, "Copy all text"));
			Assert.Equal(Log(form), Clipboard(form));

			// A request logged while a Tools action starts waits for it, and neither blocks the other.
			IAsyncResult clear = form.BeginInvoke((MethodInvoker)(() =>
			{
				// AddText from this worker has to wait for the UI thread, which is busy sleeping
				// here. The line must land after the clear.
				new Thread(() => form.AddText("late")) { IsBackground = true }.Start();
				Thread.Sleep(500);
				Item(form, "Clear all text").PerformClick();
			}));
			// The click finishes within five seconds only if neither side waits forever on the
			// other.
			Assert.True(clear.AsyncWaitHandle.WaitOne(5000));
			Assert.Equal("late" + NL, Log(form));
			form.Invoke((MethodInvoker)Item(form, "Always on top").PerformClick);
			Assert.True(Item(form, "Always on top").Checked && form.TopMost);
		}

		[Fact]
		public void ClearCacheReportsWhetherRundll32Ran()
		{
			form = Open();
			string path = Environment.GetEnvironmentVariable("PATH");
			// Putting the stubs folder first lets its rundll32 be found. Restoring PATH then makes
			// the same tool report failure.
			Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
			Assert.Equal("Cleared WinINet cache", Tool(form, "Clear WinINet cache"));
			Environment.SetEnvironmentVariable("PATH", path);
			Assert.Equal("Could not clear WinINet cache", Tool(form, "Clear WinINet cache"));
		}

		[Fact]
		public void ResetSwitchTurnsTheSystemProxyOff()
		{
			int errorCode;
			// Sets values that differ from what /reset writes, and deletes ProxyOverride, so each
			// value has to change.
			ProxyMethods.SetProxySettings(true, "127.0.0.1:1", null, "http://127.0.0.1/proxy.pac", false, out errorCode);
			Program.Main(new string[] { "/reset" });
			Assert.Equal(new object[] { 0, "<-loopback>", 1, null, null },
				new string[] { "ProxyEnable", "ProxyOverride", "AutoDetect", "ProxyServer", "AutoConfigURL" }.Select(Setting));

			// A key that can't be opened is an error code, not an exception.
			Registry.CurrentUser.DeleteSubKeyTree(KeyPath);
			// With the key deleted, OpenSubKey returns null and the method reports code 2.
			Assert.False(ProxyMethods.SetProxySettings(false, null, "<-loopback>", null, true, out errorCode));
			Assert.NotEqual(0, errorCode);
		}

		void StartServer()
		{
			// python3 must be on PATH; the stub serves the temporary folder on port 8000.
			server = Process.Start(new ProcessStartInfo("python3", Stubs + "server.py " + folder) { UseShellExecute = false });
			Assert.True(Wait(() => Connects(8000)));
		}

		void StopServer()
		{
			if(server != null && !server.HasExited)
			{
				server.Kill();
				server.WaitForExit();
			}
		}

		static bool Connects(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch(SocketException)
			{
				return false;
			}
		}

		static string Get(string url)
		{
			// An explicit WebProxy sends the request to port 8888 regardless of the system
			// settings.
			return new WebClient { Proxy = new WebProxy("127.0.0.1", 8888) }.DownloadString(url);
		}

		static object Setting(string name)
		{
			// Returns null for an absent value, which the reset test expects for deleted ones.
			return Registry.GetValue(@"HKEY_CURRENT_USER\" + KeyPath, name, null);
		}

		/// <summary>Runs the form as Program does, on a UI thread of its own, and returns once OnLoad has run.</summary>
		static Form1 Open()
		{
			Form1 opened = null;
			Thread ui = new Thread(() => Application.Run(opened = new Form1()));
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			Assert.True(Wait(() => opened != null && opened.IsHandleCreated));
			// This empty call queues behind OnLoad on the UI thread, so it returns only after
			// OnLoad has finished.
			opened.Invoke((MethodInvoker)(() => {}));
			return opened;
		}

		/// <summary>Closes the form through the /close switch.</summary>
		static void Close(Form1 form)
		{
			Program.Main(new string[] { "/close" });
			Assert.True(Wait(() => form.IsDisposed));
		}

		static string Log(Form1 form)
		{
			// The log is the form's first TextBox, read on the UI thread.
			return (string)form.Invoke((Func<string>)(() => form.Controls.OfType<TextBox>().First().Text));
		}

		static string Clipboard(Form1 form)
		{
			// Clipboard access needs an STA thread, so it runs on the form's thread.
			return (string)form.Invoke((Func<string>)System.Windows.Forms.Clipboard.GetText);
		}

		static ToolStripMenuItem Item(Form1 form, string name)
		{
			// Tools is taken to be the first item of the form's first MenuStrip.
			ToolStripMenuItem tools = (ToolStripMenuItem)form.Controls.OfType<MenuStrip>().First().Items[0];
			return tools.DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == name);
		}

		/// <summary>Clicks a Tools item that answers with a message box, and returns the box's text.</summary>
		static string Tool(Form1 form, string name)
		{
			// BeginInvoke rather than Invoke, because the click stays in the message box until
			// Dialog closes it.
			form.BeginInvoke((MethodInvoker)Item(form, name).PerformClick);
			return Dialog();
		}

		/// <summary>Waits for Mono's message box, reads its text and closes it.</summary>
		static string Dialog()
		{
			Form box = null;
			Assert.True(Wait(() => (box = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null));
			// The box's text is read through its non-public msgbox_text field.
			string text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
			// Close runs on the box's own thread; the wait below ends once the box is hidden.
			box.Invoke((MethodInvoker)box.Close);
			Assert.True(Wait(() => !box.Visible));
			return text;
		}

		static bool Wait(Func<bool> done)
		{
			// Polls up to 100 times at 100 ms, about ten seconds, then checks once more so a late
			// success still counts.
			for(int i = 0; i < 100 && !done(); i++)
			{
				Thread.Sleep(100);
			}
			return done();
		}
	}
}
