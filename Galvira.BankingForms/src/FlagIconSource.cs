using System;
using AppKit;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>The flag icons ("Flag…" names), each a blank placeholder of its name.</summary>
	public class FlagIconSource : IFormIconsSource
	{
		public const string ID = "FlagIconSource";

		public NSImage GetImage(string sName)
		{
			return sName.StartsWith("Flag", StringComparison.Ordinal) ? Mac.Image.LoadImage(sName) : null;
		}
	}
}
