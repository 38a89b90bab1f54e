/*
 * Starts the redirector window if no other process holds the named mutex; the /close argument
 * instead broadcasts a registered message that running windows handle by closing, and /clear or
 * /reset resets proxy settings through ProxyMethods and exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Redirect
{
	public class Program
	{
		/// <summary>
		/// Created as owned, so the first process holds it and later launches fail the zero-timeout
		/// wait below.
		/// </summary>
		private static Mutex mutex = new Mutex(true, "{D6F595AA-BB26-4DC6-1181-F214210859AE}");

		/// <summary>
		/// RegisterWindowMessage returns the same id for the same string in every process, which
		/// lets Form1.WndProc recognise the broadcast.
		/// </summary>
		public static uint WM_REDIRECTCLOSE = RegisterWindowMessage("WM_REDIRECTCLOSE");

		private const int HWND_BROADCAST = 0xffff;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
		private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern uint RegisterWindowMessage(string message);

		[STAThread]
		public static void Main(string[] args)
		{
			if(args.Length > 0 && args[0].ToLower() == "/close")
			{
				//close other instances of the program
				PostMessage((IntPtr)HWND_BROADCAST, WM_REDIRECTCLOSE, IntPtr.Zero, IntPtr.Zero);
				return;
			}

			if(args.Length > 0 && (args[0].ToLower() == "/clear" || args[0].ToLower() == "/reset"))
			{
				int errorCode;
				if(!ProxyMethods.SetProxySettings(false, null, "<-loopback>", null, true, out errorCode))
				{
					// The error code comes from the out parameter of SetProxySettings.
					MessageBox.Show("Could not clear system proxy settings. You will need to change settings manually. Error code: " + errorCode, "Error",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				return;
			}

			// A second launch without arguments exits without a window or message.
			if(mutex.WaitOne(TimeSpan.Zero, true))
			{
				//only start 1 instance at a time
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new Form1());
			}
		}
	}
}
