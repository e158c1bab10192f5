/*
 * Supplies the banking forms' images by name from a static cache, optionally tinted with a theme
 * colour. Every lookup first checks whether the app theme has switched between light and dark, and
 * empties the caches if so, so tinted images are rebuilt with the new theme's colours. Images for
 * `Keys` are loaded through the platform image loader, while table icons for model objects are
 * built from the form icon collection with an optional coloured overlay.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;

using Galvira.AppBase;
using Galvira.Mac;
using Galvira.FinModel;
using Galvira.World;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	#region public static class BankingFormImages 

	public static class BankingFormImages
	{
		/// <summary>
		/// Each key's name, or a registered alternate name, is the image resource name that
		/// `GetImageName` resolves.
		/// </summary>
		public enum Keys
		{
			OverlayMask,                 // Overlay Mask 
			OverlayWarn,                 // Overlay Warning
			OverlayMaskCancel,           // Overlay Mask, Cancel
			OverlayCancel,               // Overlay Cancel 
			OverlaySuccess,              // Overlay Success
			OverlaySync,                 // Overlay Sync

			Bluetooth,                   // Bluetooth
			BluetoothConnected,          // Bluetooth Connected
			BluetoothOff,                // Bluetooth Off 
			BluetoothScan,               // Bluetooth Scan

			DocketNoneIcon,              // Docket-None Icon

			NoneFlag,                    // None Flag

			LargeInfo,                   // Large Info 

		}

		/// <summary>
		/// Maps a key to an image name that replaces the key's own enum name in `GetImageName`.
		/// </summary>
		private static Dictionary<BankingFormImages.Keys, string> g_vAlternateNames = new Dictionary<BankingFormImages.Keys, string>();

		private static Dictionary<AcctStmtEntryFlag, NSImage> g_vAcctStmtImages = []; 

		/// <summary>
		/// Cache keyed by image name alone for untinted images, or by name plus the tint's string
		/// form for tinted ones, so one name can hold several tinted variants.
		/// </summary>
		private static Dictionary<string, NSImage> g_vImages = [];

		/// <summary>
		/// Theme seen at the last cache check; comparing it with the current theme drives cache
		/// invalidation.
		/// </summary>
		private static bool g_fIsLightTheme = true; 

		#region Public Properties

		/// <summary>
		/// Tinted with the primary text colour, so the cached entry depends on the theme and is
		/// dropped on a theme switch.
		/// </summary>
		public static NSImage Bluetooth
		{
			get
			{
				return GetImage(BankingFormImages.Keys.Bluetooth, AppThemeImplBase.Singleton.ShinyColorTextPrimary);
			}
		}

		public static NSImage BluetoothConnected
		{
			get
			{
				return GetImage(BankingFormImages.Keys.BluetoothConnected, AppThemeImplBase.Singleton.ShinyColorTextPrimary);
			}
		}

		public static NSImage BluetoothOff
		{
			get
			{
				return GetImage(BankingFormImages.Keys.BluetoothOff, AppThemeImplBase.Singleton.ShinyColorTextPrimary);
			}
		}

		public static NSImage BluetoothScan
		{
			get
			{
				return GetImage(BankingFormImages.Keys.BluetoothScan, AppThemeImplBase.Singleton.ShinyColorTextPrimary);
			}
		}

		/// <summary>
		/// Loaded without a tint.
		/// </summary>
		public static NSImage DocketNoneIcon
		{
			get
			{
				return GetImage(BankingFormImages.Keys.DocketNoneIcon);
			}
		}

		public static NSImage NoneFlag
		{
			get
			{
				return GetImage(BankingFormImages.Keys.NoneFlag);
			}
		}

		#endregion

		/// <summary>
		/// Clears both caches when the light/dark state differs from the one recorded, then records
		/// the new state.
		/// </summary>
		private static void _CheckCacheValid() 
		{
			if (g_fIsLightTheme != AppThemeImplBase.Singleton.IsLightTheme)
			{
				_ClearCache(); 

				g_fIsLightTheme = AppThemeImplBase.Singleton.IsLightTheme; 
			}
		}

		private static void _ClearCache()
		{
			g_vAcctStmtImages.Clear(); 

			g_vImages.Clear(); 
		}

		/// <summary>
		/// Loads, tints and caches an image on a cache miss. A failed load returns null and is not
		/// cached, so every later call for that name tries to load it again. The tint is applied
		/// once, before caching, so later hits return the tinted copy.
		/// </summary>
		private static NSImage _GetImage(string sName, NSColor aTint = null)
		{
			_CheckCacheValid(); 


			NSImage aImage = null;

			string sKey = sName;

			if (aTint != null)
			{
				sKey = sKey + aTint;
			}

			if (g_vImages.TryGetValue(sKey, out aImage) == false)
			{
				aImage = Galvira.Mac.Image.LoadImage(sName);

				if (aImage != null && aTint != null)
				{
					aImage = Galvira.Mac.Image.TintImage(aImage, aTint);
				}

				if (aImage != null)
				{
					g_vImages.Add(sKey, aImage);
				}

			}

			return aImage; 
		}

		/// <summary>
		/// Resolves the table value of `sColName` and returns an image with the icon's text only
		/// when that value is a `ModelIcon`; otherwise it returns null. Ghost objects get the
		/// secondary text colour blended halfway toward the background colour, so their icons look
		/// faded.
		/// </summary>
		public static ModelTableViewImage GetModelIcon(ModelObject aModelObject, string sColName)
		{
			NSColor aStringColor = AppThemeImplBase.Singleton.ShinyColorTextSecondary;

			if (aModelObject.IsGhost)
			{
				aStringColor = AppThemeImplBase.Singleton.ShinyColorBackground.BlendedColor(0.5f, aStringColor);
			}

			object oColValue = aModelObject.GetTableValue(sColName);

			if (oColValue == null)
				return null;

			///
			/// Model Icon 
			///
			
			if (oColValue is ModelIcon aModelIcon)
			{
				return new ModelTableViewImage(_GetImage(aModelIcon, aStringColor), aModelIcon.IconText);
			}

			return null; 
		}

		/// <summary>
		/// Builds the icon tinted with the given colour. When an overlay is set, it composes the
		/// base icon with the overlay's mask and with the overlay icon tinted in the overlay's
		/// theme colour. This path does not use this class's cache.
		/// </summary>
		private static NSImage _GetImage(ModelIcon aModelIcon, NSColor aStringColor)
		{
			NSImage aImage = FinModelImages.GetToolImage(FormIconsSourceCollection.Singleton, aModelIcon.IconName, aStringColor);

			ModelIconOverlay nOverlay = aModelIcon.IconOverlay;

			if (nOverlay != ModelIconOverlay.None)
			{
				AppThemeColors nOverlayColorName = nOverlay.GetOverlayColor();

				NSColor aOverlayColor = AppThemeImplBase.Singleton.GetColor(nOverlayColorName);

				NSImage aImageOverlayMask = FormIconsSourceCollection.Singleton.GetImage(nOverlay.GetOverlayMaskIconName());

				NSImage aImageOverlay = FormIconsSourceCollection.Singleton.GetImage(nOverlay.GetOverlayIconName(), aOverlayColor);

				return Image.CombineImages(aImage, aImageOverlayMask, aImageOverlay);
			}

			return aImage;
		}

		internal static NSImage GetImage(Keys nKey)
		{
			return _GetImage(GetImageName(nKey), null);
		}

		/// <summary>
		/// Returns the same cached instance `GetImage` would, so setting `Template` also marks that
		/// instance for every other caller.
		/// </summary>
		internal static NSImage GetTemplate(Keys nKey)
		{
			NSImage aImage = _GetImage(GetImageName(nKey), null);

			aImage.Template = true; 

			return aImage;
		}

		public static NSImage GetImage(Keys nKey, NSColor aColor)
		{
			return _GetImage(GetImageName(nKey), aColor);
		}

		/// <summary>
		/// Uses the enum name, e.g. `BluetoothOff` becomes "BluetoothOff", unless an alternate name
		/// is registered for the key.
		/// </summary>
		private static string GetImageName(BankingFormImages.Keys nKey)
		{
			string sName = nKey.ToString();

			if (g_vAlternateNames.ContainsKey(nKey))
			{
				sName = g_vAlternateNames[nKey];
			}

			return sName;
		}

		private static void TestAllKeys()
		{
			Array aKeys = Enum.GetValues(typeof(BankingFormImages.Keys)); 

			foreach (BankingFormImages.Keys nKey in aKeys)
			{
				NSImage aImage = GetImage(nKey);

				if (aImage == null)
				{
					string sAltName = GetImageName(nKey);
				}
				else
				{
					string sBaseName = GetImageName(nKey);

					string sName1x = sBaseName + ".png";

					string sName2x = sBaseName + "@2x.png";

					NSImage aImage1x = Image.LoadImage(sName1x);

					Image.TestIsValidResultion(sName1x, aImage1x);

					NSImage aImage2x = Image.LoadImage(sName2x);

					Image.TestIsValidResultion(sName2x, aImage2x);
				}
			}
		}
	}

	#endregion

}
