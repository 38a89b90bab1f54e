/*
 * Shows a window with a read-only log of text added during startup and by the proxy, plus menu
 * actions that copy, filter or clear that log, clear the WinINet cache and toggle always-on-top.
 * On load it checks that the current user's Internet Settings registry key opens for writing, then
 * creates a ProxyController for this form and starts it; either failure is written to the log and
 * shown in a message box. AddText and ShowOnTop marshal through Invoke, so other threads can call
 * them, and the shared Lock orders log writes against the copy and clear actions. Closing stops
 * the controller, after a confirmation unless the close came from the registered close message.
 */
using System;
using System.Windows.Forms;
using System.Security;
using System.Drawing;
using Microsoft.Win32;
using System.Diagnostics;

namespace Redirect
{
	public class Form1 : Form
	{
		string version = "4.0";

		ProxyController controller;
		TextBox textBox;
		/// <summary>
		/// Guards the text box contents between AddText and the menu actions that read or clear
		/// them.
		/// </summary>
		readonly object Lock = new object();

		/// <summary>
		/// Set when another process posts the close message, so OnFormClosing skips the
		/// confirmation prompt.
		/// </summary>
		bool ignoreCloseMessage;
		/// <summary>
		/// Records the Always on top choice so ShowOnTop can restore TopMost after its
		/// bring-to-front toggle.
		/// </summary>
		bool alwaysOnTop;

		public Form1()
		{
			Text = "Flashpoint Redirector v" + version;
			Size = new Size(600, 400);
			// Starts minimized; ShowOnTop restores the window when an error needs attention.
			this.WindowState = FormWindowState.Minimized;

			try
			{
				this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
			}
			catch {}
			

			textBox = new TextBox();
			textBox.MaxLength = int.MaxValue;
			textBox.Multiline = true;
			textBox.ReadOnly = true;
			textBox.ScrollBars = ScrollBars.Both;
			textBox.Font = new Font(textBox.Font.FontFamily, 12);
			textBox.Dock = DockStyle.Fill;
		    textBox.BackColor = System.Drawing.SystemColors.Window;
			Controls.Add(textBox);

			//menu
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");

			toolsMenu.DropDownItems.Add("Copy all text", null, (object o, EventArgs e) =>
			{
				CopyAllText();
			});

			toolsMenu.DropDownItems.Add("Copy all URLs", null, (object o, EventArgs e) =>
			{
				CopyAllUrls();
			});

			toolsMenu.DropDownItems.Add("Copy all 404 Not Found URLs", null, (object o, EventArgs e) =>
			{
				Copy404NotFoundUrls();
			});

			toolsMenu.DropDownItems.Add(new ToolStripSeparator());

			toolsMenu.DropDownItems.Add("Clear all text", null, (object o, EventArgs e) =>
			{
				ClearText();
			});

			toolsMenu.DropDownItems.Add("Clear WinINet cache", null, (object o, EventArgs e) =>
			{
				ClearCache();
			});

			toolsMenu.DropDownItems.Add(new ToolStripSeparator());

			toolsMenu.DropDownItems.Add("Always on top", null, (object o, EventArgs e) =>
			{
				AlwaysOnTop(o);
			});

			menu.Items.Add(toolsMenu);
			Controls.Add(menu);
		}

		protected override void OnLoad(EventArgs e)
		{
			AddText("Flashpoint Redirector v" + version);

			//test registry and return
			string error = "";
			try
			{
				// Opening with write access throws SecurityException when the user lacks
				// permission; the key is closed at once because only the check matters.
				Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true).Close();
			}
			catch(SecurityException)
			{
				error = "Could not write to registry. Make sure you have registry write permission.";
			}

			if(error != "")
			{
				ShowOnTop();
				string securityErrorMessage = "Error with permissions: " + error + "\r\n\r\n" + "Games may not work until the error is fixed. Close Flashpoint and open it again once the error is fixed.";
				textBox.Clear();
				textBox.AppendText(securityErrorMessage);
				MessageBox.Show(this, securityErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Returning here skips starting the proxy, so controller stays null and
				// OnFormClosing has nothing to stop.
				return;
			}

			//start proxy
			try
			{
				controller = new ProxyController(this);
				controller.StartProxy();
			}
			catch(Exception exe)
			{
				ShowOnTop();
				string proxyErrorMessage = "Error with proxy: " + exe.Message + "\r\n\r\n" + "Games may not work until the error is fixed. Close Flashpoint and open it again once the error is fixed.";
				textBox.Clear();
				textBox.AppendText(proxyErrorMessage);
				MessageBox.Show(this, proxyErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		protected override void WndProc(ref Message m)
		{
			if(m.Msg == Program.WM_REDIRECTCLOSE)
			{
				ignoreCloseMessage = true;
				// The flag must be set before Close, because Close runs OnFormClosing, which would
				// otherwise ask for confirmation.
				Close();
				return;
			}
			base.WndProc(ref m);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if(e.CloseReason == CloseReason.UserClosing)
			{
				if(!ignoreCloseMessage)
				{
					if(MessageBox.Show("Are you sure you want to close Flashpoint Redirector?" + "\r\n\r\n" + "Games may not work if Flashpoint Redirector is closed.",
					"Flashpoint Redirector", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
					{
						// Cancelling keeps the window and proxy running, and the return skips
						// controller.Stop.
						e.Cancel = true;
						return;
					}
				}
			}

			// Controller is null when the registry check failed or the constructor threw.
			if(controller != null)
			{
				try
				{
					controller.Stop();
				}
				catch(Exception exe)
				{
					ShowOnTop();
					string exceptionMessage = "Error stopping proxy: " + "\r\n" + exe.Message;
					MessageBox.Show(this, exceptionMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		void CopyAllText()
		{
			lock(Lock)
			{
				// Invoke runs the delegate synchronously on the UI thread, as the clipboard needs;
				// an empty log clears the clipboard instead.
				Invoke((MethodInvoker)(() =>
				{
					if(!string.IsNullOrEmpty(textBox.Text))
					{
						Clipboard.SetText(textBox.Text);
					}
					else
					{
						Clipboard.Clear();
					}
				}));
			}

			MessageBox.Show(this, "Copied all text");
		}

		void CopyAllUrls()
		{
			int amount = 0;
			lock(Lock)
			{
				Invoke((MethodInvoker)(() =>
				{
					string[] lines = textBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					string url = "";
					int index;
					foreach(string line in lines)
					{
						index = line.ToLower().IndexOf("http://");
						if(index != -1)
						{
							url += line.Substring(index) + System.Environment.NewLine;
							amount++;
						}
					}
					if(!string.IsNullOrEmpty(url))
					{
						Clipboard.SetText(url);
					}
					else
					{
						Clipboard.Clear();
					}
				}));
			}

			// The count is reliable here because Invoke waits for the lambda to finish before
			// returning.
			MessageBox.Show(this, "Copied " + amount + " URLs");
		}

		void Copy404NotFoundUrls()
		{
			int amount = 0;
			lock(Lock)
			{
				Invoke((MethodInvoker)(() =>
				{
					string[] lines = textBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					string url = "";
					int index;
					foreach(string line in lines)
					{
						// Only lines starting with "(404", in any case, are scanned for a URL.
						if(line.ToLower().StartsWith("(404"))
						{
							index = line.ToLower().IndexOf("http://");
							if(index != -1)
							{
								url += line.Substring(index) + System.Environment.NewLine;
								amount++;
							}
						}
					}
					if(!string.IsNullOrEmpty(url))
					{
						Clipboard.SetText(url);
					}
					else
					{
						Clipboard.Clear();
					}
				}));
			}

			MessageBox.Show(this, "Copied " + amount + " 404 Not Found URLs");
		}

		void ClearText()
		{
			lock(Lock)
			{
				Invoke((MethodInvoker)(() =>
				{
					textBox.Clear();
				}));
			}
		}

		void ClearCache()
		{
			using(Process p = new Process())
			{
				try
				{
					p.StartInfo = new ProcessStartInfo();
					p.StartInfo.FileName = "rundll32.exe";
					p.StartInfo.Arguments = "inetcpl.cpl,ClearMyTracksByProcess 8";
					// Start does not wait for rundll32 to finish, so the success message only
					// means the process launched.
					p.Start();
				}
				catch
				{
					MessageBox.Show(this, "Could not clear WinINet cache", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			MessageBox.Show(this, "Cleared WinINet cache");
		}

		void AlwaysOnTop(object sender)
		{
			lock(Lock)
			{
				Invoke((MethodInvoker)(() =>
				{
					ToolStripMenuItem t = (ToolStripMenuItem)sender;
					// The clicked menu item flips its own check mark, and that state drives both
					// the field and TopMost.
					t.Checked = !t.Checked;
					alwaysOnTop = t.Checked;
					this.TopMost = t.Checked;
				}));
			}
		}

		/// <summary>
		/// May be called from proxy threads; Invoke marshals the append to the UI thread, and the
		/// lock, taken there, orders it against the clear and copy actions without holding it
		/// while waiting on that thread.
		/// </summary>
		public void AddText(string text)
		{
			Invoke((MethodInvoker)(() =>
			{
				lock(Lock)
				{
					textBox.AppendText(text + System.Environment.NewLine);
					textBox.SelectionStart = textBox.Text.Length;
				}
			}));
		}

		public void ShowOnTop()
		{
			Invoke((MethodInvoker)(() =>
			{
				this.WindowState = FormWindowState.Normal;
				// Turning TopMost on and then off raises the window above others without pinning
				// it; alwaysOnTop then restores the choice.
				this.TopMost = true;
				this.TopMost = false;
				if(alwaysOnTop)
				{
					this.TopMost = true;
				}
			}));
		}
	}
}
