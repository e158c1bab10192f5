namespace Galvira.AppBase
{
	/// <summary>The system's clipboard, for text.</summary>
	public abstract class AppClipboard
	{
		/// <summary>Puts the text on the clipboard in place of what was there.</summary>
		public abstract void SetText(string sText);
	}
}
