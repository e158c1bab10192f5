// Stand-in for Apple's Foundation (macOS only): objects, strings, dictionaries, and the main-thread
// run loop that queued actions and timers go through.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
	public class NSObject : IDisposable
	{
		public NSObject()
		{
		}

		public NSObject(NativeHandle aHandle)
		{
		}

		public virtual void AwakeFromNib()
		{
		}

		public void BeginInvokeOnMainThread(Action aAction)
		{
			NSRunLoop.Main.Enqueue(aAction);
		}

		public void InvokeOnMainThread(Action aAction)
		{
			if (NSThread.IsMain)
			{
				aAction();
			}
			else
			{
				using (ManualResetEventSlim aDone = new ManualResetEventSlim())
				{
					NSRunLoop.Main.Enqueue(() => { try { aAction(); } finally { aDone.Set(); } });
					aDone.Wait();
				}
			}
		}

		/// <summary>Wraps a .NET value; strings become NSString, numbers NSNumber, the rest an NSObject holding it.</summary>
		public static NSObject FromObject(object aValue)
		{
			switch (aValue)
			{
				case null: return null;
				case NSObject aObject: return aObject;
				case string s: return new NSString(s);
				case bool f: return new NSNumber(f ? 1 : 0);
				case IConvertible aNumber when !(aValue is DateTime): return new NSNumber(aNumber.ToDouble(null));
				default: return new NSObjectValue(aValue);
			}
		}

		/// <summary>Whether a method of this object is exported under the selector.</summary>
		public bool RespondsToSelector(Selector aSelector) => _FindExport(aSelector?.Name) != null;

		/// <summary>Sends a message as the Objective-C runtime does: to the method exported under the selector, if any.</summary>
		internal object SendMessage(string sSelector, params object[] vArgs) => _FindExport(sSelector)?.Invoke(this, vArgs);

		MethodInfo _FindExport(string sSelector)
		{
			return GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(aMethod => aMethod.GetCustomAttribute<ExportAttribute>()?.Selector == sSelector);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool fDisposing)
		{
		}
	}

	/// <summary>The stand-in's wrapper of a .NET object given to FromObject.</summary>
	public sealed class NSObjectValue : NSObject
	{
		internal NSObjectValue(object aValue)
		{
			Value = aValue;
		}

		public object Value { get; }

		public override string ToString() => Value?.ToString();
	}

	public class NSString : NSObject
	{
		public NSString(string sValue)
		{
			// A null string becomes empty here, whereas the NSString constructor of the .NET macOS
			// bindings throws ArgumentNullException.
			Value = sValue ?? string.Empty;
		}

		public string Value { get; }

		public override string ToString() => Value;

		public static implicit operator string(NSString aString) => aString?.Value;
		public static explicit operator NSString(string sValue) => new NSString(sValue);

		public override bool Equals(object aOther) => aOther is NSString aString && aString.Value == Value;
		public override int GetHashCode() => Value.GetHashCode();

		/// <summary>Measures the string by the stand-in's plain text rule (see NSStringMetrics).</summary>
		public CoreGraphics.CGRect BoundingRectWithSize(CoreGraphics.CGSize tSize, AppKit.NSStringDrawingOptions nOptions, NSDictionary aAttributes)
		{
			AppKit.NSFont aFont = aAttributes?[AppKit.NSStringAttributeKey.Font] as AppKit.NSFont ?? AppKit.NSFont.SystemFontOfSize(AppKit.NSFont.SystemFontSize);
			return new CoreGraphics.CGRect(CoreGraphics.CGPoint.Empty, AppKit.NSStringMetrics.Measure(Value, aFont, tSize.Width));
		}

		public void DrawInRect(CoreGraphics.CGRect tRect, NSDictionary aAttributes)
		{
			// The stand-in draws nothing.
		}
	}

	public class NSAttributedString : NSObject
	{
		/// <summary>
		/// The attributes are dropped, so unlike a real NSAttributedString this one carries only
		/// its text.
		/// </summary>
		public NSAttributedString(string sValue, NSDictionary aAttributes = null)
		{
			Value = sValue ?? string.Empty;
		}

		public string Value { get; }

		public override string ToString() => Value;
	}

	public class NSNumber : NSObject
	{
		public NSNumber(double nValue)
		{
			DoubleValue = nValue;
		}

		public double DoubleValue { get; }
		public int Int32Value => (int)DoubleValue;

		public static NSNumber FromNFloat(NFloat nValue) => new NSNumber(nValue);

		public override string ToString() => DoubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	public class NSDictionary : NSObject
	{
		protected readonly Dictionary<NSObject, NSObject> m_vValues = new Dictionary<NSObject, NSObject>();

		public static NSDictionary FromObjectsAndKeys(NSObject[] vObjects, NSObject[] vKeys)
		{
			NSDictionary aDictionary = new NSDictionary();
			for (int n = 0; n < vKeys.Length; n++)
			{
				aDictionary.m_vValues[vKeys[n]] = vObjects[n];
			}
			return aDictionary;
		}

		public NSObject this[NSObject aKey] => m_vValues.TryGetValue(aKey, out NSObject aValue) ? aValue : null;
		public NSObject ObjectForKey(NSObject aKey) => this[aKey];
	}

	public class NSData : NSObject
	{
		NSData(byte[] vbData)
		{
			Bytes = vbData;
		}

		public byte[] Bytes { get; }

		public static NSData FromArray(byte[] vbData) => new NSData((byte[])vbData.Clone());
	}

	public class NSDate : NSObject
	{
		NSDate(DateTime tValue)
		{
			Value = tValue;
		}

		public DateTime Value { get; }

		public static NSDate Now => new NSDate(DateTime.UtcNow);

		public static explicit operator DateTime(NSDate aDate) => aDate.Value;
		public static explicit operator NSDate(DateTime tDate) => new NSDate(tDate.ToUniversalTime());
	}

	public class NSUrl : NSObject
	{
		public NSUrl(string sUrl)
		{
			AbsoluteString = sUrl;
		}

		public string AbsoluteString { get; }
		public string Path => new Uri(AbsoluteString).LocalPath;

		public static NSUrl FromFilename(string sPath) => new NSUrl(new Uri(System.IO.Path.GetFullPath(sPath)).AbsoluteUri);
	}

	public struct NSRange
	{
		public nint Location;
		public nint Length;

		public NSRange(nint nLocation, nint nLength)
		{
			Location = nLocation;
			Length = nLength;
		}
	}

	public class NSNotification : NSObject
	{
		/// <summary>
		/// The name is dropped and there is no Name property, unlike NSNotification.
		/// </summary>
		public NSNotification(string sName, NSObject aObject = null, NSDictionary aUserInfo = null)
		{
			Object = aObject;
			UserInfo = aUserInfo;
		}

		public NSObject Object { get; }
		public NSDictionary UserInfo { get; }
	}

	public class NSNotificationEventArgs : EventArgs
	{
		/// <summary>
		/// The notification is dropped and there is no Notification property to read it back,
		/// unlike the real event args.
		/// </summary>
		public NSNotificationEventArgs(NSNotification aNotification)
		{
		}
	}

	public class NSProcessInfo : NSObject
	{
		public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

		public string OperatingSystemVersionString => Environment.OSVersion.VersionString;

		/// <summary>The macOS version this stand-in reports: the one the program was last built for.</summary>
		public NSOperatingSystemVersion OperatingSystemVersion => new NSOperatingSystemVersion(14, 0, 0);
	}

	public struct NSOperatingSystemVersion
	{
		public nint Major;
		public nint Minor;
		public nint PatchVersion;

		public NSOperatingSystemVersion(nint nMajor, nint nMinor, nint nPatch)
		{
			Major = nMajor;
			Minor = nMinor;
			PatchVersion = nPatch;
		}
	}

	public class NSThread : NSObject
	{
		/// <summary>
		/// The main thread is whichever thread first touches NSThread, until SetMain is called, not
		/// the process's first thread as on macOS.
		/// </summary>
		static Thread g_aMainThread = Thread.CurrentThread;

		public static NSThread MainThread { get; } = new NSThread();
		public static NSThread Current => IsMain ? MainThread : new NSThread();
		public static bool IsMain => Thread.CurrentThread == g_aMainThread;

		/// <summary>Makes the calling thread the main thread (NSApplication.Init does).</summary>
		internal static void SetMain() => g_aMainThread = Thread.CurrentThread;
	}

	public enum NSRunLoopMode
	{
		Default,
		ModalPanel,
	}

	/// <summary>
	/// The main thread's loop: actions queued from any thread and timers run on the thread that runs
	/// it. A repeating timer that missed several firing times fires once for them, as on macOS.
	/// </summary>
	public class NSRunLoop : NSObject
	{
		readonly ConcurrentQueue<Action> m_vActions = new ConcurrentQueue<Action>();
		readonly AutoResetEvent m_aWake = new AutoResetEvent(false);
		readonly List<NSTimer> m_vTimers = new List<NSTimer>();
		int m_nStopCount;

		public static NSRunLoop Main { get; } = new NSRunLoop();
		/// <summary>
		/// Every thread gets the main loop here, whereas Foundation gives each thread its own run
		/// loop.
		/// </summary>
		public static NSRunLoop Current => Main;

		internal void Enqueue(Action aAction)
		{
			m_vActions.Enqueue(aAction);
			m_aWake.Set();
		}

		/// <summary>
		/// The mode is ignored, so a timer fires in every RunUntil, while on macOS a timer fires
		/// only in the modes it was added to.
		/// </summary>
		public void AddTimer(NSTimer aTimer, NSRunLoopMode nMode)
		{
			lock (m_vTimers)
			{
				if (!m_vTimers.Contains(aTimer))
				{
					m_vTimers.Add(aTimer);
				}
			}
			m_aWake.Set();
		}

		internal void RemoveTimer(NSTimer aTimer)
		{
			lock (m_vTimers)
			{
				m_vTimers.Remove(aTimer);
			}
		}

		/// <summary>Makes the innermost RunUntil return.</summary>
		public void Stop()
		{
			Interlocked.Increment(ref m_nStopCount);
			m_aWake.Set();
		}

		public void RunUntil(NSDate aLimit)
		{
			RunUntil(() => false, aLimit.Value);
		}

		/// <summary>Runs queued actions and due timers until fnDone says so, Stop is called or the limit passes.</summary>
		public void RunUntil(Func<bool> fnDone, DateTime tLimit)
		{
			int nStopCount = m_nStopCount;
			while (true)
			{
				while (m_vActions.TryDequeue(out Action aAction))
				{
					aAction();
				}
				DateTime tNow = DateTime.UtcNow;
				DateTime tNext = tLimit;
				NSTimer[] vTimers;
				lock (m_vTimers)
				{
					vTimers = m_vTimers.ToArray();
				}
				foreach (NSTimer aTimer in vTimers)
				{
					if (aTimer.IsValid && aTimer.FireDate <= tNow)
					{
						aTimer.FireScheduled(tNow);
					}
					if (aTimer.IsValid && aTimer.FireDate < tNext)
					{
						tNext = aTimer.FireDate;
					}
				}
				if (fnDone() || m_nStopCount != nStopCount || DateTime.UtcNow >= tLimit)
				{
					return;
				}
				if (!m_vActions.IsEmpty)
				{
					continue;
				}
				double nWait = (tNext - DateTime.UtcNow).TotalMilliseconds;
				if (nWait > 0)
				{
					m_aWake.WaitOne((int)Math.Min(nWait + 1, int.MaxValue));
				}
			}
		}
	}

	public class NSTimer : NSObject
	{
		readonly Action<NSTimer> m_aAction;
		readonly TimeSpan m_tInterval;
		readonly bool m_fRepeats;

		NSTimer(TimeSpan tInterval, bool fRepeats, Action<NSTimer> aAction)
		{
			m_tInterval = tInterval;
			m_fRepeats = fRepeats;
			m_aAction = aAction;
			FireDate = DateTime.UtcNow + tInterval;
			IsValid = true;
		}

		public bool IsValid { get; private set; }
		internal DateTime FireDate { get; private set; }

		public static NSTimer CreateRepeatingScheduledTimer(TimeSpan tInterval, Action<NSTimer> aAction)
		{
			return _Schedule(new NSTimer(tInterval, true, aAction));
		}

		public static NSTimer CreateRepeatingScheduledTimer(double nSeconds, Action<NSTimer> aAction)
		{
			return CreateRepeatingScheduledTimer(TimeSpan.FromSeconds(nSeconds), aAction);
		}

		public static NSTimer CreateScheduledTimer(TimeSpan tInterval, Action<NSTimer> aAction)
		{
			return _Schedule(new NSTimer(tInterval, false, aAction));
		}

		public static NSTimer CreateScheduledTimer(double nSeconds, Action<NSTimer> aAction)
		{
			return CreateScheduledTimer(TimeSpan.FromSeconds(nSeconds), aAction);
		}

		static NSTimer _Schedule(NSTimer aTimer)
		{
			NSRunLoop.Main.AddTimer(aTimer, NSRunLoopMode.Default);
			return aTimer;
		}

		/// <summary>Runs the action now; a repeating timer keeps its schedule, a single one ends.</summary>
		public void Fire()
		{
			if (IsValid)
			{
				if (!m_fRepeats)
				{
					Invalidate();
				}
				m_aAction(this);
			}
		}

		internal void FireScheduled(DateTime tNow)
		{
			if (m_fRepeats)
			{
				while (FireDate <= tNow)
				{
					FireDate += m_tInterval > TimeSpan.Zero ? m_tInterval : TimeSpan.FromMilliseconds(1);
				}
			}
			Fire();
		}

		public void Invalidate()
		{
			IsValid = false;
			NSRunLoop.Main.RemoveTimer(this);
		}
	}
}
