using AppKit;

namespace Galvira.AppBase
{
	public enum AppThemeFonts
	{
		Normal,
		Exceptional,
		HeaderPayAmount,
		Body1,
		Body2,
		ListPrimary,
		ListSecondary,
		System11Medium,
	}

	/// <summary>The named colours of the theme.</summary>
	public enum AppThemeColors
	{
		Warning,
		Error,
	}

	/// <summary>
	/// The theme of the application: the platform's theme object is installed once as Singleton.
	/// </summary>
	public abstract class AppThemeImplBase
	{
		public static AppThemeImplBase<NSColor> Singleton { get; set; }

		public bool IsLightTheme { get; set; } = true;
	}

	/// <summary>
	/// The colours of the theme in its light and dark variant, made by the platform as TColor.
	/// </summary>
	public abstract class AppThemeImplBase<TColor> : AppThemeImplBase
	{
		public static new AppThemeImplBase<TColor> Singleton
		{
			get { return AppThemeImplBase.Singleton as AppThemeImplBase<TColor>; }
		}

		/// <summary>A size made for the standard 13-point system font, scaled to the font the system has.</summary>
		public nfloat ScaleToFontScale(nfloat nValue)
		{
			return nValue * NSFont.SystemFontSize / 13;
		}

		public TColor GetColor(AppThemeColors nColor)
		{
			return nColor == AppThemeColors.Error ? ShinyColorTextMinusAmount : _Color(0xE65100FF, 0xFFB74DFF);
		}

		#region Colours

		public TColor ShinyColorTextPrimary => _Color(0x1D1D1FFF, 0xF5F5F7FF);
		public TColor ShinyColorTextSecondary => _Color(0x6E6E73FF, 0xA1A1A6FF);
		public TColor ShinyColorTextPlusAmount => _Color(0x2E7D32FF, 0x66BB6AFF);
		public TColor ShinyColorTextMinusAmount => _Color(0xC62828FF, 0xFF6B6BFF);
		public TColor ShinyColorBackground => _Color(0xFFFFFFFF, 0x1E1E1EFF);
		public TColor ShinyColorBackgroundPanel => _Color(0xF2F2F7FF, 0x2C2C2EFF);
		public TColor ShinyColorBackgroundSelected => _Color(0xD6E4FFFF, 0x254A7AFF);
		public TColor ShinyColorAlternateRow => _Color(0xF7F7F9FF, 0x252527FF);
		public TColor ShinyColorBranding => _Color(0x1F6FB5FF, 0x4A9BE0FF);
		public TColor ShinyColorBrandingText => _Color(0xFFFFFFFF, 0xFFFFFFFF);
		public TColor ShinyColorDivider => _Color(0xD1D1D6FF, 0x3A3A3CFF);

		private TColor _Color(uint nLightRGBA, uint nDarkRGBA)
		{
			return CreateColor(IsLightTheme ? nLightRGBA : nDarkRGBA);
		}

		protected abstract TColor CreateColor(uint nRGBA);

		#endregion

		public abstract NSFont GetFont(AppThemeFonts nFont);
	}

	/// <summary>
	/// The theme on macOS, also reached as AppTheme.
	/// </summary>
	public class AppThemeImpl : AppThemeImplBase<NSColor>
	{
		public static new AppThemeImpl Singleton
		{
			get { return (AppThemeImpl)AppThemeImplBase.Singleton; }
		}

		protected override NSColor CreateColor(uint nRGBA)
		{
			return Mac.Color.FromRGBA((byte)(nRGBA >> 24), (byte)(nRGBA >> 16), (byte)(nRGBA >> 8), (byte)nRGBA);
		}

		public override NSFont GetFont(AppThemeFonts nFont)
		{
			switch (nFont)
			{
				case AppThemeFonts.HeaderPayAmount:
					return NSFont.SystemFontOfSize(24, NSFontWeight.Light);
				case AppThemeFonts.Exceptional:
				case AppThemeFonts.Normal:
					return NSFont.SystemFontOfSize(14);
				case AppThemeFonts.Body2:
				case AppThemeFonts.ListSecondary:
					return NSFont.SystemFontOfSize(11);
				case AppThemeFonts.System11Medium:
					return NSFont.SystemFontOfSize(11, NSFontWeight.Medium);
				default:
					return NSFont.SystemFontOfSize(13);
			}
		}
	}

	public static class AppThemeColorExtensions
	{
		/// <summary>
		/// The colour of a disabled element: the same colour at half its opacity.
		/// </summary>
		public static NSColor ThemeDisabled(this NSColor aColor)
		{
			return aColor.ColorWithAlphaComponent(aColor.AlphaComponent / 2);
		}
	}
}
