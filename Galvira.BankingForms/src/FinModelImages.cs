/*
 * Looks up model icons in a FormIconsSourceCollection. Each method builds the icon name from a
 * fixed prefix and a key, such as "Category", "Acct" or "Country", so each kind of object has its
 * own names in the collection.
 */
using AppKit;
using CoreGraphics;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>
	/// The icons of the model's objects, by the names of their icon sets.
	/// </summary>
	public static class FinModelImages
	{
		public static NSImage GetToolImage(FormIconsSourceCollection aSource, string sIconName, NSColor aTint = null)
		{
			return aSource.GetImage(sIconName, aTint);
		}

		public static NSImage GetCategory18px(FormIconsSourceCollection aSource, string sIconName, NSColor aTint)
		{
			// The category icon is fetched already tinted, then scaled to 18 by 18.
			return Mac.Image.Resize(aSource.GetImage("Category" + sIconName, aTint), new CGSize(18, 18));
		}

		public static NSImage GetImage(FormIconsSourceCollection aSource, Acct aAcct)
		{
			return aSource.GetImage("Acct" + aAcct.AcctType);
		}

		public static NSImage GetCountryImage(FormIconsSourceCollection aSource, string sIsoCode)
		{
			// A null or empty code gives null without any lookup. Other codes are upper-cased
			// first, so "de" asks for "CountryDE".
			return string.IsNullOrEmpty(sIsoCode) ? null : aSource.GetImage("Country" + sIsoCode.ToUpperInvariant());
		}
	}
}
