using AppKit;

namespace Galvira
{
	/// <summary>
	/// Shows a message to the user in an alert with an OK button.
	/// </summary>
	public static class MsgBox
	{
		public static void ShowError(string sText)
		{
			Show(null, sText, NSAlertStyle.Critical);
		}

		public static void ShowInfo(string sText)
		{
			Show(null, sText, NSAlertStyle.Informational);
		}

		/// <summary>With a title, the title is the message and the text explains it.</summary>
		public static void Show(string sTitle, string sText, NSAlertStyle nStyle)
		{
			NSAlert aAlert = new NSAlert();
			aAlert.AlertStyle = nStyle;
			aAlert.MessageText = sTitle ?? sText ?? string.Empty;
			aAlert.InformativeText = sTitle != null ? sText ?? string.Empty : string.Empty;
			aAlert.AddButton(Banking4.Txt.Get("OK"));
			aAlert.RunModal();
		}
	}
}
