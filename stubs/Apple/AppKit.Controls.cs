// Stand-in for Apple's AppKit controls (macOS only): pop-up buttons, secure fields, date pickers
// and the save panel hold their values; a pick from a pop-up's menu selects the item and sends
// the action.
using System;
using System.IO;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public class NSPopUpButton : NSButton
	{
		NSMenu m_aMenu;
		nint m_nSelected = -1;

		public NSPopUpButton(CGRect tFrame, bool fPullsDown) : base(tFrame)
		{
			PullsDown = fPullsDown;
			Menu = new NSMenu();
		}

		public bool PullsDown { get; set; }

		public NSMenu Menu
		{
			get => m_aMenu;
			set
			{
				m_aMenu = value;
				m_aMenu.PopUpButton = this;
				m_nSelected = m_aMenu.Count > 0 ? 0 : -1;
			}
		}

		public NSMenuItem[] Items() => m_aMenu.Items;
		public nint IndexOfSelectedItem => m_nSelected < m_aMenu.Count ? m_nSelected : -1;
		public NSMenuItem SelectedItem => m_aMenu.ItemAt(IndexOfSelectedItem);
		public string TitleOfSelectedItem => SelectedItem?.Title;

		public void AddItem(string sTitle)
		{
			m_aMenu.AddItem(new NSMenuItem(sTitle));
			if (m_nSelected < 0)
			{
				m_nSelected = 0;
			}
		}

		public void AddItems(string[] vsTitles)
		{
			foreach (string sTitle in vsTitles)
			{
				AddItem(sTitle);
			}
		}

		public void RemoveAllItems()
		{
			m_aMenu.RemoveAllItems();
			m_nSelected = -1;
		}

		public void SelectItem(nint nIndex)
		{
			m_nSelected = nIndex;
		}

		public override string Title
		{
			get => TitleOfSelectedItem ?? string.Empty;
			set
			{
			}
		}

		/// <summary>The user picks the item at nIndex: it is selected, and the action is sent.</summary>
		internal void Pick(nint nIndex)
		{
			NSEvent.Receive(NSEventType.LeftMouseDown);
			if (Enabled && m_aMenu.ItemAt(nIndex) is NSMenuItem aItem && aItem.Enabled)
			{
				m_nSelected = nIndex;
				aItem.PerformAction();
				OnActivated();
			}
		}
	}

	public class NSSecureTextField : NSTextField
	{
		public NSSecureTextField(CGRect tFrame) : base(tFrame)
		{
		}
	}

	[Flags]
	public enum NSDatePickerElementFlags : ulong { YearMonthDate = 224 }

	public class NSDatePicker : NSControl
	{
		NSDate m_aDateValue = NSDate.Now;

		public NSDatePicker(CGRect tFrame) : base(tFrame)
		{
		}

		public NSDatePickerElementFlags DatePickerElements { get; set; }

		public NSDate DateValue
		{
			get => m_aDateValue;
			set => m_aDateValue = value;
		}

		/// <summary>The user sets a date: the value changes and the action is sent.</summary>
		public void PickDate(DateTime tDate)
		{
			NSEvent.Receive(NSEventType.LeftMouseDown);
			DateValue = (NSDate)tDate;
			OnActivated();
		}
	}

	/// <summary>
	/// The save panel: RunModal runs a modal session in which the user (a queued action here)
	/// names the file and presses Ok.
	/// </summary>
	public class NSSavePanel : NSPanel
	{
		public static NSSavePanel SavePanel => new NSSavePanel { Title = "Save" };

		public string NameFieldStringValue { get; set; } = string.Empty;
		public NSUrl DirectoryUrl { get; set; } = NSUrl.FromFilename(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify));

		public NSUrl Url => NSUrl.FromFilename(Path.Combine(DirectoryUrl.Path, NameFieldStringValue));

		public nint RunModal()
		{
			return NSApplication.SharedApplication.RunModalForWindow(this) == (nint)NSModalResponse.OK ? 1 : 0;
		}

		public void Ok(NSObject aSender)
		{
			NSApplication.SharedApplication.StopModalWithCode((nint)NSModalResponse.OK);
			OrderOut(aSender);
		}
	}
}
