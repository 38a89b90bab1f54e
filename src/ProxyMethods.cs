/*
 * Writes the current user's WinINet proxy values to the registry, then notifies WinINet with two
 * InternetSetOption calls. Every failure becomes a false return with an error code.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Redirect
{
	public static class ProxyMethods
	{
		const int INTERNET_OPTION_REFRESH = 37;
		const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

		/// <summary>
		/// SetLastError keeps the native error, so Marshal.GetLastWin32Error can report why a
		/// notification failed.
		/// </summary>
		[DllImport("wininet.dll", SetLastError = true)]
		private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int bufferLength);

		/// <summary>
		/// Writes the current user's WinINet proxy settings and tells running programs; a null
		/// string deletes its value. Never throws: false with the Win32 error code instead.
		/// </summary>
		public static bool SetProxySettings(bool proxyEnable, string proxyServer, string proxyOverride, string autoConfigUrl, bool autoDetect, out int errorCode)
		{
			errorCode = 0;
			try
			{
				using(RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
				{
					if(key == null)
					{
						errorCode = 2; // ERROR_FILE_NOT_FOUND
						return false;
					}
					key.SetValue("ProxyEnable", proxyEnable ? 1 : 0, RegistryValueKind.DWord);
					SetString(key, "ProxyServer", proxyServer);
					SetString(key, "ProxyOverride", proxyOverride);
					SetString(key, "AutoConfigURL", autoConfigUrl);
					key.SetValue("AutoDetect", autoDetect ? 1 : 0, RegistryValueKind.DWord);
				}
				// The registry is written before the notifications, so the refresh picks up the
				// new values. Because of ||, REFRESH is skipped when SETTINGS_CHANGED fails.
				if(!InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0) || !InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0))
				{
					errorCode = Marshal.GetLastWin32Error();
					return false;
				}
				return true;
			}
			catch(Exception)
			{
				// Any exception, whether from opening or from writing the key, is reported as this
				// one code.
				errorCode = 5; // ERROR_ACCESS_DENIED
				return false;
			}
		}

		static void SetString(RegistryKey key, string name, string value)
		{
			if(value == null)
			{
				// Passing false means an absent value is not an error.
				key.DeleteValue(name, false);
			}
			else
			{
				key.SetValue(name, value, RegistryValueKind.String);
			}
		}
	}
}
