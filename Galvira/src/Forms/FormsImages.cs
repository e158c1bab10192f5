using AppKit;

namespace Galvira.Forms
{
	/// <summary>The status icons of the forms, from the program's icon sets.</summary>
	public static class FormsImages
	{
		public static NSImage StatusSuccessIcon => FormIconsSourceCollection.Singleton.GetImage("StatusSuccess");

		public static NSImage StatusInfoIcon => FormIconsSourceCollection.Singleton.GetImage("StatusInfo");

		public static NSImage StatusWarnIcon => FormIconsSourceCollection.Singleton.GetImage("StatusWarn");

		public static NSImage StatusFailIcon => FormIconsSourceCollection.Singleton.GetImage("StatusFail");
	}
}
