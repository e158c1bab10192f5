/*
 * Decides which column identifiers show icons and supplies the image. Country and currency columns
 * look up a country image from the ISO value in the object's cell, and every other identifier goes
 * to BankingFormImages.GetModelIcon.
 */
using AppKit;
using CoreGraphics;
using Galvira.FinModel;
using Galvira.FinModelClient;
using Galvira.Forms;
using Galvira.Mac;
using Galvira.AppBase;

namespace Galvira.BankingForms
{
	public static class TableIconHelper
	{
		public static bool IsIcon(string sIdentifer)
		{
			return (sIdentifer == "VopIcon" || sIdentifer == "CurrencyIcon" || sIdentifer == "CountryIcon" || sIdentifer == "Icon");
		}

		public static object GetIcon(string sIdentifer, ModelObject aModelObject)
		{
			if (sIdentifer == "CountryIcon" | sIdentifer == "CurrencyIcon") {
				var sIso = aModelObject.GetTableValue(sIdentifer) as string;
				// VOffset -2 shifts the flag image vertically by two points within the cell.
				return new ModelTableViewImage(FinModelImages.GetCountryImage(FormIconsSourceCollection.Singleton, sIso), null){VOffset = -2};
			}
			return BankingFormImages.GetModelIcon(aModelObject, sIdentifer);
		}
	}
}
