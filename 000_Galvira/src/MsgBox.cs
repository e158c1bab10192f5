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
			_Show(sText, NSAlertStyle.Critical);
		}

		public static void ShowInfo(string sText)
		{
			_Show(sText, NSAlertStyle.Informational);
		}

		private static void _Show(string sText, NSAlertStyle nStyle)
		{
			NSAlert aAlert = new NSAlert();
			aAlert.AlertStyle = nStyle;
			aAlert.MessageText = sText ?? string.Empty;
			aAlert.AddButton(Banking4.Txt.Get("OK"));
			aAlert.RunModal();
		}
	}
}
