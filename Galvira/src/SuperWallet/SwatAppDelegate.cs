using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AppKit;
using Foundation;
using Galvira.AppBase;
using Galvira.Forms;
using Galvira.StartForms;

namespace Galvira.SuperWallet
{
	/// <summary>A wallet file to open, or to create, with its password.</summary>
	public sealed class WalletInfo
	{
		public WalletInfo(string sFileName, string sPassword)
		{
			FileName = sFileName;
			Password = sPassword;
		}

		public string FileName { get; }

		public string Password { get; }
	}

	/// <summary>
	/// Folders the user picked, kept as bookmarks in the settings. Outside the app sandbox every folder
	/// may be read, so access is granted when the bookmarked folder still exists.
	/// </summary>
	public static class WalletListFolderSecurityScoped
	{
		public static bool GrantAccess(string sBookmarkName)
		{
			string sFolder = App.Singleton.Settings.GetValue(sBookmarkName);
			return sFolder != null && Directory.Exists(sFolder);
		}
	}

	/// <summary>
	/// The wallet side of the application delegate: which wallet is open, the start window, the
	/// inactivity lock (the wallet closes after Swat.LockTimeoutSeconds, 600 by default, 0 for never,
	/// without KeepAlive), opening from files, URLs and the command line ("-Wallet file" with
	/// "-Password password"; without a password the start window asks for it), sleep and power-off.
	/// </summary>
	public class SwatAppDelegate
	{
		#region Data

		private const string c_sLOCKSECONDS = "Swat.LockTimeoutSeconds";
		private const string c_sLASTWALLET = "Swat.LastWallet";

		private StartWalletPanel m_aStartPanel;
		private NSWindow m_aWalletWindow;
		private string m_sWalletFile;
		private NSTimer m_aLockTimer;
		private DateTime m_tLastActivity;
		private bool m_fTimeOutStopped;
		private NSMenuItem[] m_vSwatWindowItems = [];
		private NSMenuItem[] m_vShownWindowItems = [];

		#endregion

		#region Properties

		/// <summary>Opens the wallet over the window given and hands its main window to the completion, or null when it failed.</summary>
		public Action<NSWindow, WalletInfo, Action<NSWindow>> OpenWalletHandler { get; set; }

		public NSMenuItem EditMenu { get; set; }

		#endregion

		#region Application

		public void AwakeFromNib()
		{
			m_vSwatWindowItems = [new NSMenuItem(Txt.Get("SwatAppDelegate_LockWallet"), "l", (sender, e) => LockWallet())];
			RestoreSwatWindowMenuItems();
		}

		/// <summary>Opens the wallet the command line names, else shows the start window with the last wallet.</summary>
		public void DidFinishLaunching(NSNotification aNotification)
		{
			if (!_ActOnArgs(App.Singleton.Args))
			{
				_ShowStartWindow(App.Singleton.Settings.GetValue(c_sLASTWALLET));
			}
		}

		/// <summary>A wallet file opened from the Finder: the start window asks for its password.</summary>
		public bool OpenFile(NSApplication aSender, string sFileName)
		{
			if (!File.Exists(sFileName))
			{
				return false;
			}
			if (_IsOpen(sFileName))
			{
				m_aWalletWindow.MakeKeyAndOrderFront(null);
			}
			else
			{
				_ShowStartWindow(Path.GetFullPath(sFileName));
			}
			return true;
		}

		/// <summary>A URL such as "galvira-banking4://open?Wallet=file&amp;Password=pw" acts as "-Wallet file -Password pw" on the command line.</summary>
		public void HandleGetURLEvent(string sUrl)
		{
			string sQuery = new Uri(sUrl).Query.TrimStart('?');
			string[] vsArgs = sQuery.Split('&', StringSplitOptions.RemoveEmptyEntries).SelectMany(sPart =>
			{
				string[] vsPair = sPart.Split('=', 2);
				string sName = "-" + Uri.UnescapeDataString(vsPair[0].Replace('+', ' '));
				return vsPair.Length == 2 ? new[] { sName, Uri.UnescapeDataString(vsPair[1].Replace('+', ' ')) } : new[] { sName };
			}).ToArray();
			_ActOnArgs(new AppArgs(vsArgs));
		}

		public void WillTerminate(NSNotification aNotification)
		{
			_CloseWallet();
		}

		public void ReceiveSleepNotifation(object sender, NSNotificationEventArgs aNote)
		{
			LockWallet();
		}

		/// <summary>The wallet is saved and closed; closing the last window ends the program as the system asks.</summary>
		public void ReceivePowerOffNotifation(object sender, NSNotificationEventArgs aNote)
		{
			_CloseWallet();
		}

		#endregion

		#region Window menu

		/// <summary>The Window menu shows these items in place of the wallet's own.</summary>
		public void AddCustomWindowMenuItems(NSMenuItem[] vItems)
		{
			_ShowWindowMenuItems(vItems);
		}

		public void RestoreSwatWindowMenuItems()
		{
			_ShowWindowMenuItems(m_vSwatWindowItems);
		}

		private void _ShowWindowMenuItems(NSMenuItem[] vItems)
		{
			NSMenu aMenu = NSApplication.SharedApplication.WindowsMenu;
			if (aMenu != null)
			{
				foreach (NSMenuItem aItem in m_vShownWindowItems)
				{
					aMenu.RemoveItem(aItem);
				}
				for (int n = 0; n < vItems.Length; n++)
				{
					aMenu.InsertItem(vItems[n], n);
				}
				m_vShownWindowItems = vItems;
			}
		}

		#endregion

		#region Inactivity lock

		public void KeepAlive(bool fRestart)
		{
			m_tLastActivity = DateTime.UtcNow;
			if (fRestart)
			{
				m_fTimeOutStopped = false;
			}
		}

		public void StopTimeOut(bool fStop)
		{
			m_fTimeOutStopped = fStop;
			m_tLastActivity = DateTime.UtcNow;
		}

		/// <summary>A key press, click or scroll of the user counts as activity.</summary>
		public void TryKeepAlive(NSEvent aEvent)
		{
			if (aEvent != null && (aEvent.Type == NSEventType.KeyDown || aEvent.Type == NSEventType.LeftMouseDown || aEvent.Type == NSEventType.RightMouseDown || aEvent.Type == NSEventType.ScrollWheel))
			{
				KeepAlive(false);
			}
		}

		/// <summary>Closes the open wallet and shows the start window to open it again.</summary>
		public void LockWallet()
		{
			if (m_aWalletWindow != null)
			{
				_ShowStartWindow(m_sWalletFile);
				_CloseWallet();
			}
		}

		private TimeSpan _LockTimeout
		{
			get
			{
				string sValue = App.Singleton.Settings.GetValue(c_sLOCKSECONDS);
				return TimeSpan.FromSeconds(double.TryParse(sValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double nSeconds) ? nSeconds : 600);
			}
		}

		private void _ScheduleLock(TimeSpan tAfter)
		{
			m_aLockTimer?.Invalidate();
			m_aLockTimer = _LockTimeout > TimeSpan.Zero ? NSTimer.CreateScheduledTimer(tAfter, aTimer => _CheckLock()) : null;
		}

		private void _CheckLock()
		{
			TimeSpan tTimeout = _LockTimeout;
			TimeSpan tIdle = DateTime.UtcNow - m_tLastActivity;
			if (m_fTimeOutStopped || tIdle < tTimeout)
			{
				_ScheduleLock(m_fTimeOutStopped ? tTimeout : tTimeout - tIdle);
			}
			else
			{
				LockWallet();
			}
		}

		#endregion

		#region Opening and closing

		private bool _IsOpen(string sFileName) => m_aWalletWindow != null && m_sWalletFile == Path.GetFullPath(sFileName);

		private bool _ActOnArgs(AppArgs aArgs)
		{
			string sFileName = aArgs.GetOption("-Wallet");
			if (string.IsNullOrEmpty(sFileName))
			{
				return false;
			}
			string sPassword = aArgs.GetOption("-Password");
			if (sPassword == null)
			{
				_ShowStartWindow(Path.GetFullPath(sFileName));
			}
			else
			{
				_Open(new WalletInfo(sFileName, sPassword), null);
			}
			return true;
		}

		private void _ShowStartWindow(string sFileName)
		{
			NSWindow aWindow = m_aStartPanel?.View.Window;
			if (aWindow != null && aWindow.IsVisible)
			{
				m_aStartPanel.FileName = sFileName;
				aWindow.MakeKeyAndOrderFront(null);
			}
			else
			{
				m_aStartPanel = new StartWalletPanel(_Open);
				new FormHost(null).ShowForm(m_aStartPanel, sFileName, FormMode.Normal);
			}
		}

		/// <summary>Opens the wallet; the one open before closes once the new one is open, then fnCloseStart.</summary>
		private void _Open(WalletInfo aInfo, Action fnCloseStart)
		{
			if (_IsOpen(aInfo.FileName))
			{
				m_aWalletWindow.MakeKeyAndOrderFront(null);
				_CloseStartWindow(fnCloseStart);
				return;
			}
			OpenWalletHandler(m_aStartPanel?.View.Window, aInfo, aWindow =>
			{
				if (aWindow == null)
				{
					if (m_aWalletWindow == null)
					{
						_ShowStartWindow(Path.GetFullPath(aInfo.FileName));
					}
					return;
				}
				_CloseWallet();
				m_aWalletWindow = aWindow;
				m_sWalletFile = Path.GetFullPath(aInfo.FileName);
				aWindow.WillClose += (sender, e) =>
				{
					if (m_aWalletWindow == aWindow)
					{
						m_aWalletWindow = null;
						m_aLockTimer?.Invalidate();
					}
				};
				App.Singleton.Settings.SetValue(c_sLASTWALLET, m_sWalletFile);
				KeepAlive(true);
				_ScheduleLock(_LockTimeout);
				_CloseStartWindow(fnCloseStart);
			});
		}

		/// <summary>The start window closes once a wallet is open: by the form's own close when it opened it.</summary>
		private void _CloseStartWindow(Action fnCloseStart)
		{
			NSWindow aWindow = m_aStartPanel?.View.Window;
			if (fnCloseStart != null)
			{
				fnCloseStart();
			}
			else if (aWindow != null && aWindow.IsVisible)
			{
				aWindow.Close();
			}
		}

		private void _CloseWallet()
		{
			NSWindow aWindow = m_aWalletWindow;
			m_aWalletWindow = null;
			m_aLockTimer?.Invalidate();
			aWindow?.Close();
		}

		#endregion
	}
}
