using System;
using AppKit;
using CoreGraphics;

namespace Galvira.Forms
{
	/// <summary>A plain container view of the forms.</summary>
	public class View : NSView
	{
		public View()
		{
		}

		public View(CGRect tFrame) : base(tFrame)
		{
		}
	}

	/// <summary>A scroll view of the forms.</summary>
	public class ScrollView : NSScrollView
	{
		public ScrollView()
		{
		}

		public ScrollView(CGRect tFrame) : base(tFrame)
		{
		}
	}
}
