using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using Foundation;

namespace Galvira.Banking4.Tests
{
	/// <summary>
	/// Finds what a person sees in the windows of the stand-in and acts on it.
	/// </summary>
	public static class Ui
	{
		public static IEnumerable<NSView> All(NSView aView)
		{
			return new[] { aView }.Concat(aView.Subviews.SelectMany(All));
		}

		/// <summary>The control labelled sLabel (its accessibility label) in the window.</summary>
		public static T Control<T>(NSWindow aWindow, string sLabel) where T : NSView
		{
			return All(aWindow.ContentView).OfType<T>().Single(aView => aView.AccessibilityLabel == sLabel && !aView.Hidden);
		}

		public static NSButton Button(NSWindow aWindow, string sTitle)
		{
			return All(aWindow.ContentView).OfType<NSButton>().Single(aButton => aButton.Title == sTitle && !aButton.Hidden);
		}

		public static NSWindow Window(string sTitle)
		{
			return NSApplication.SharedApplication.Windows.Last(aWindow => aWindow.Title == sTitle);
		}

		/// <summary>What aAction writes to standard output: the lines of the windows and alerts.</summary>
		public static string Output(Action aAction)
		{
			System.IO.TextWriter aOut = Console.Out;
			System.IO.StringWriter aWriter = new System.IO.StringWriter();
			Console.SetOut(aWriter);
			try
			{
				aAction();
			}
			finally
			{
				Console.SetOut(aOut);
			}
			return aWriter.ToString();
		}

		/// <summary>Runs aAction as the user's next step, inside the modal session that follows.</summary>
		public static void Next(Action aAction)
		{
			new NSObject().BeginInvokeOnMainThread(aAction);
		}
	}
}
