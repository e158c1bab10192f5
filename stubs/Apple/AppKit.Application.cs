// Stand-in for Apple's AppKit and Foundation (macOS only): the application's start with its main nib
// (Info.plist and the xib beside the program, read as Cocoa reads them), Apple events, the workspace
// and notification centres.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public partial class NSApplication
	{
		/// <summary>
		/// Starts the application as NSApplicationMain does: loads the main nib named in Info.plist,
		/// sends DidFinishLaunching and runs the main loop until Terminate. Ctrl+C (SIGINT) or SIGTERM
		/// quits as the Quit menu item does. Unlike Cocoa's, it returns once the application ends.
		/// </summary>
		public static void Main(string[] vsArgs)
		{
			NSApplication aApp = SharedApplication;
			string sNib = NSBundle.MainBundle.ObjectForInfoDictionary("NSMainNibFile")?.ToString();
			// A missing NSMainNibFile key throws in this stub, whereas Cocoa's NSApplicationMain
			// starts the application without a main nib.
			if (sNib == null || !NSBundle.MainBundle.LoadNibNamed(sNib, aApp, out NSObject[] vTopLevel))
			{
				throw new InvalidOperationException("The main nib '" + sNib + "' named in Info.plist could not be loaded.");
			}
			Action<PosixSignalContext> fnQuit = aContext =>
			{
				aContext.Cancel = true;
				aApp.BeginInvokeOnMainThread(() => aApp.Terminate(aApp));
			};
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, fnQuit))
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, fnQuit))
			{
				aApp.m_fRunning = true;
				// Only DidFinishLaunching is sent in this stub. Cocoa also sends
				// WillFinishLaunching before it.
				aApp.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
				if (aApp.m_fRunning)
				{
					aApp.Run();
				}
			}
		}
	}

	/// <summary>Reads an Interface Builder xib: menus, menu items and custom objects with their outlets and actions.</summary>
	static class NibLoader
	{
		public static NSObject[] Load(string sFile, NSObject aOwner)
		{
			XElement aObjects = XDocument.Load(sFile).Root.Element("objects");
			Dictionary<string, NSObject> vByID = new Dictionary<string, NSObject> { ["-2"] = aOwner, ["-3"] = NSApplication.SharedApplication };
			List<(XElement, NSObject)> vCreated = new List<(XElement, NSObject)>();
			NSObject[] vTopLevel = aObjects.Elements().Select(aElement => _Create(aElement, vByID, vCreated)).Where(aObject => aObject != null).ToArray();

			foreach ((XElement aElement, NSObject aObject) in vCreated)
			{
				foreach (XElement aConnection in aElement.Element("connections")?.Elements() ?? Enumerable.Empty<XElement>())
				{
					if (aConnection.Name == "outlet")
					{
						_SetOutlet(aObject, (string)aConnection.Attribute("property"), vByID[(string)aConnection.Attribute("destination")]);
					}
					else if (aConnection.Name == "action" && aObject is NSMenuItem aItem && vByID.TryGetValue((string)aConnection.Attribute("target"), out NSObject aTarget))
					{
						// Actions for the first responder (-1) need a responder chain, which the stand-in has not.
						MethodInfo aMethod = _FindAction(aTarget.GetType(), (string)aConnection.Attribute("selector"));
						// Only menu items get their action wired in this stub. Cocoa also connects
						// the target and action of controls such as buttons.
						aItem.Activated += (sender, e) => aMethod.Invoke(aTarget, new object[] { aItem });
					}
				}
			}
			foreach ((XElement aElement, NSObject aObject) in vCreated)
			{
				if (aObject != aOwner)
				{
					aObject.AwakeFromNib();
				}
			}
			return vTopLevel;
		}

		static NSObject _Create(XElement aElement, Dictionary<string, NSObject> vByID, List<(XElement, NSObject)> vCreated)
		{
			string sID = (string)aElement.Attribute("id");
			NSObject aObject;
			switch (aElement.Name.LocalName)
			{
				case "customObject":
					if (sID == "-1")
					{
						return null;
					}
					aObject = vByID.GetValueOrDefault(sID) ?? (NSObject)Activator.CreateInstance(_FindClass((string)aElement.Attribute("customClass")), true);
					break;
				case "menu":
					NSMenu aMenu = new NSMenu((string)aElement.Attribute("title") ?? string.Empty);
					foreach (XElement aChild in aElement.Element("items")?.Elements() ?? Enumerable.Empty<XElement>())
					{
						aMenu.AddItem((NSMenuItem)_Create(aChild, vByID, vCreated));
					}
					string sSystem = (string)aElement.Attribute("systemMenu");
					if (sSystem == "main")
					{
						NSApplication.SharedApplication.MainMenu = aMenu;
					}
					else if (sSystem == "window")
					{
						NSApplication.SharedApplication.WindowsMenu = aMenu;
					}
					aObject = aMenu;
					break;
				case "menuItem":
					NSMenuItem aItem = (string)aElement.Attribute("isSeparatorItem") == "YES" ? NSMenuItem.SeparatorItem : new NSMenuItem((string)aElement.Attribute("title") ?? string.Empty) { KeyEquivalent = (string)aElement.Attribute("keyEquivalent") ?? string.Empty };
					XElement aSubmenu = aElement.Elements("menu").FirstOrDefault(aChild => (string)aChild.Attribute("key") == "submenu");
					if (aSubmenu != null)
					{
						aItem.Submenu = (NSMenu)_Create(aSubmenu, vByID, vCreated);
					}
					aObject = aItem;
					break;
				default:
					return null;
			}
			if (sID != null)
			{
				vByID[sID] = aObject;
			}
			vCreated.Add((aElement, aObject));
			return aObject;
		}

		/// <summary>The class registered under sName ([Register]), else the stand-in's class of that name.</summary>
		static Type _FindClass(string sName)
		{
			foreach (Assembly vAssembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type aType;
				try
				{
					aType = vAssembly.GetTypes().FirstOrDefault(aCandidate => aCandidate.GetCustomAttribute<RegisterAttribute>()?.Name == sName);
				}
				catch (ReflectionTypeLoadException)
				{
					continue;
				}
				if (aType != null)
				{
					return aType;
				}
			}
			return typeof(NSObject).Assembly.GetType("AppKit." + sName) ?? typeof(NSObject).Assembly.GetType("Foundation." + sName) ?? throw new InvalidOperationException("The nib names the unknown class " + sName + ".");
		}

		static void _SetOutlet(NSObject aObject, string sProperty, NSObject aValue)
		{
			PropertyInfo aInfo = aObject.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.FirstOrDefault(aCandidate => string.Equals(aCandidate.Name, sProperty, StringComparison.OrdinalIgnoreCase) && aCandidate.CanWrite)
				?? throw new InvalidOperationException(aObject.GetType().Name + " has no outlet " + sProperty + ".");
			aInfo.SetValue(aObject, aValue);
		}

		/// <summary>The method exported as the selector, else the one its name gives ("terminate:" is Terminate).</summary>
		static MethodInfo _FindAction(Type aType, string sSelector)
		{
			MethodInfo[] vMethods = aType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			string sName = char.ToUpperInvariant(sSelector[0]) + sSelector.Substring(1).TrimEnd(':');
			return vMethods.FirstOrDefault(aMethod => aMethod.GetCustomAttribute<ExportAttribute>()?.Selector == sSelector)
				?? vMethods.FirstOrDefault(aMethod => aMethod.Name == sName && aMethod.GetParameters().Length == 1)
				?? throw new InvalidOperationException(aType.Name + " has no action " + sSelector + ".");
		}
	}

	public enum AEEventClass : uint { Internet = 0x4755524C }
	public enum AEEventID : uint { GetUrl = 0x4755524C }

	public class NSAppleEventDescriptor : NSObject
	{
		readonly Dictionary<uint, NSAppleEventDescriptor> m_vParams = new Dictionary<uint, NSAppleEventDescriptor>();

		NSAppleEventDescriptor()
		{
		}

		public AEEventClass EventClass { get; private set; }
		public AEEventID EventID { get; private set; }
		public string StringValue { get; private set; }

		public static NSAppleEventDescriptor DescriptorWithString(string sValue) => new NSAppleEventDescriptor { StringValue = sValue };

		public static NSAppleEventDescriptor AppleEventWithEventClass(AEEventClass nClass, AEEventID nID, NSAppleEventDescriptor aTarget, short nReturnID, int nTransactionID)
		{
			// The target, return ID and transaction ID are ignored in this stub. Apple's call
			// keeps them on the event it creates.
			return new NSAppleEventDescriptor { EventClass = nClass, EventID = nID };
		}

		public NSAppleEventDescriptor ParamDescriptorForKeyword(uint nKeyword) => m_vParams.GetValueOrDefault(nKeyword);

		public void SetParamDescriptorforKeyword(NSAppleEventDescriptor aDescriptor, uint nKeyword) => m_vParams[nKeyword] = aDescriptor;
	}

	/// <summary>Hands Apple events to the handler registered for their class and ID.</summary>
	public class NSAppleEventManager : NSObject
	{
		readonly Dictionary<(AEEventClass, AEEventID), (NSObject, Selector)> m_vHandlers = new Dictionary<(AEEventClass, AEEventID), (NSObject, Selector)>();

		public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

		public void SetEventHandler(NSObject aHandler, Selector aSelector, AEEventClass nClass, AEEventID nID)
		{
			m_vHandlers[(nClass, nID)] = (aHandler, aSelector);
		}

		/// <summary>Sends the event to its handler, as when another program (or "open URL") sends it; false when none is registered.</summary>
		public bool DispatchRawAppleEvent(NSAppleEventDescriptor aEvent)
		{
			if (!m_vHandlers.TryGetValue((aEvent.EventClass, aEvent.EventID), out (NSObject, Selector) tHandler))
			{
				return false;
			}
			MethodInfo aMethod = tHandler.Item1.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.First(aCandidate => aCandidate.GetCustomAttribute<ExportAttribute>()?.Selector == tHandler.Item2.Name);
			aMethod.Invoke(tHandler.Item1, new object[] { aEvent, NSAppleEventDescriptor.DescriptorWithString(null) });
			return true;
		}
	}

	public class NSWorkspace : NSObject
	{
		public static readonly NSString WillSleepNotification = new NSString("NSWorkspaceWillSleepNotification");
		public static readonly NSString WillPowerOffNotification = new NSString("NSWorkspaceWillPowerOffNotification");

		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>No screen reader runs here unless a test's own call says so.</summary>
		public bool VoiceOverEnabled { get; set; }

		/// <summary>The workspace's own centre, where the system posts sleep and power-off.</summary>
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

		public static class Notifications
		{
			public static NSObject ObserveWillSleep(EventHandler<NSNotificationEventArgs> aHandler) => _Observe(WillSleepNotification, aHandler);
			public static NSObject ObserveWillPowerOff(EventHandler<NSNotificationEventArgs> aHandler) => _Observe(WillPowerOffNotification, aHandler);

			static NSObject _Observe(NSString sName, EventHandler<NSNotificationEventArgs> aHandler)
			{
				return SharedWorkspace.NotificationCenter.AddObserver(sName, aNotification => aHandler(null, new NSNotificationEventArgs(aNotification)));
			}
		}
	}
}

namespace Foundation
{
	public class NSNotificationCenter : NSObject
	{
		readonly List<(string, Action<NSNotification>, NSObject)> m_vObservers = new List<(string, Action<NSNotification>, NSObject)>();

		/// <summary>Calls aAction for each notification of that name.</summary>
		public NSObject AddObserver(NSString sName, Action<NSNotification> aAction)
		{
			NSObject aToken = new NSObject();
			m_vObservers.Add((sName, aAction, aToken));
			return aToken;
		}

		public void PostNotificationName(string sName, NSObject aObject)
		{
			NSNotification aNotification = new NSNotification(sName, aObject);
			foreach ((string sObserved, Action<NSNotification> aAction, NSObject aToken) in m_vObservers.ToArray())
			{
				if (sObserved == sName)
				{
					aAction(aNotification);
				}
			}
		}
	}

	/// <summary>The program's bundle: the folder of the program, with Info.plist and the nibs beside it.</summary>
	public class NSBundle : NSObject
	{
		readonly string m_sFolder;
		NSDictionary m_aInfo;

		NSBundle(string sFolder)
		{
			m_sFolder = sFolder;
		}

		public static NSBundle MainBundle { get; } = new NSBundle(AppContext.BaseDirectory);

		/// <summary>Info.plist: its top-level dictionary of strings, booleans and dictionaries.</summary>
		public NSDictionary InfoDictionary
		{
			get
			{
				string sFile = Path.Combine(m_sFolder, "Info.plist");
				return m_aInfo ??= File.Exists(sFile) ? (NSDictionary)_PlistValue(XDocument.Load(sFile).Root.Elements().First()) : new NSDictionary();
			}
		}

		public string BundleIdentifier => ObjectForInfoDictionary("CFBundleIdentifier")?.ToString();

		public NSObject ObjectForInfoDictionary(string sKey) => InfoDictionary[new NSString(sKey)];

		/// <summary>Loads sNibName.xib; its File's Owner is aOwner.</summary>
		public bool LoadNibNamed(string sNibName, NSObject aOwner, out NSObject[] vTopLevelObjects)
		{
			string sFile = Path.Combine(m_sFolder, sNibName + ".xib");
			vTopLevelObjects = File.Exists(sFile) ? AppKit.NibLoader.Load(sFile, aOwner) : null;
			return vTopLevelObjects != null;
		}

		static NSObject _PlistValue(XElement aElement)
		{
			switch (aElement.Name.LocalName)
			{
				case "dict":
					XElement[] vItems = aElement.Elements().ToArray();
					return NSDictionary.FromObjectsAndKeys(
						Enumerable.Range(0, vItems.Length / 2).Select(n => _PlistValue(vItems[2 * n + 1])).ToArray(),
						Enumerable.Range(0, vItems.Length / 2).Select(n => (NSObject)new NSString(vItems[2 * n].Value)).ToArray());
				case "true":
					return new NSNumber(1);
				case "false":
					return new NSNumber(0);
				default:
					// Integers, reals, arrays, dates and data all come back here as a string of
					// their text. Cocoa's Info.plist reading gives numbers, arrays, dates and data
					// objects instead.
					return new NSString(aElement.Value);
			}
		}
	}
}
