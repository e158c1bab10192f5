using System;
using AppKit;

namespace Galvira.Forms
{
	/// <summary>Prompts shown as sheets over a window while the program waits for something outside.</summary>
	public static class FormHostHelper
	{
		/// <summary>
		/// Shows a prompt with a cancel button over aWindow and keeps it in aPrompt, replacing one
		/// shown there before. The cancel button closes it and calls fnCancel.
		/// </summary>
		public static void ShowPrompt(NSWindow aWindow, ref NSAlert aPrompt, string sCaption, string sText, string sCancel, Action fnCancel)
		{
			HidePrompt(ref aPrompt);
			NSAlert aAlert = new NSAlert();
			aAlert.AlertStyle = NSAlertStyle.Informational;
			aAlert.MessageText = sCaption ?? string.Empty;
			aAlert.InformativeText = sText ?? string.Empty;
			aAlert.AddButton(sCancel);
			aAlert.BeginSheetForResponse(aWindow, nCode =>
			{
				if (nCode == 1000)
				{
					fnCancel?.Invoke();
				}
			});
			aPrompt = aAlert;
		}

		/// <summary>Closes the prompt kept in aPrompt, if any, without cancelling.</summary>
		public static void HidePrompt(ref NSAlert aPrompt)
		{
			if (aPrompt != null)
			{
				NSApplication.SharedApplication.EndSheet(aPrompt.Window);
				aPrompt = null;
			}
		}
	}
}
