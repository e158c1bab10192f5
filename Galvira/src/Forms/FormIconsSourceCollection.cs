using System;
using System.Collections.Generic;
using System.IO;
using AppKit;
using CoreGraphics;

namespace Galvira.Forms
{
	/// <summary>A set of named icons.</summary>
	public interface IFormIconsSource
	{
		/// <summary>The icon of that name, or null when the set has none.</summary>
		NSImage GetImage(string sName);
	}

	/// <summary>
	/// The icon sets of the program, asked in the order they were added.
	/// </summary>
	public class FormIconsSourceCollection
	{
		private readonly List<IFormIconsSource> m_vSources = new List<IFormIconsSource>();

		public static FormIconsSourceCollection Singleton { get; } = new FormIconsSourceCollection();

		/// <summary>Adds the icon file sFileName beside the program; a missing file adds no icons.</summary>
		public void AddSource(string sFileName, bool fTemplate)
		{
			AddSource(sFileName, new FormsIconsSourceFile(Path.Combine(AppContext.BaseDirectory, sFileName), fTemplate));
		}

		public void AddSource(string sID, IFormIconsSource aSource)
		{
			m_vSources.Add(aSource);
		}

		public NSImage GetImage(string sName)
		{
			foreach (IFormIconsSource aSource in m_vSources)
			{
				NSImage aImage = aSource.GetImage(sName);
				if (aImage != null)
				{
					return aImage;
				}
			}
			return Mac.Image.LoadImage(sName);
		}

		public NSImage GetImage(string sName, NSColor aTint)
		{
			NSImage aImage = GetImage(sName);
			return aTint != null ? Mac.Image.TintImage(aImage, aTint) : aImage;
		}

		public NSImage GetImage18px(string sName) => Mac.Image.Resize(GetImage(sName), new CGSize(18, 18));

		public NSImage GetTemplate18px(string sName)
		{
			NSImage aImage = GetImage18px(sName);
			aImage.Template = true;
			return aImage;
		}
	}

	/// <summary>
	/// The icons of an icon file: one PNG a name, as "name.png" in a folder of that file's name.
	/// </summary>
	public class FormsIconsSourceFile : IFormIconsSource
	{
		private readonly string m_sFolder;
		private readonly bool m_fTemplate;

		public FormsIconsSourceFile(string sFolder, bool fTemplate)
		{
			m_sFolder = sFolder;
			m_fTemplate = fTemplate;
		}

		public NSImage GetImage(string sName)
		{
			string sFile = Path.Combine(m_sFolder, sName + ".png");
			return File.Exists(sFile) ? new NSImage(Foundation.NSData.FromArray(File.ReadAllBytes(sFile))) { Name = sName, Template = m_fTemplate } : null;
		}
	}

	/// <summary>The icons built into the program: each one a blank placeholder of its name.</summary>
	public class FormsIconsSourceLocal : IFormIconsSource
	{
		public const string ID = "FormsIconsSourceLocal";

		public NSImage GetImage(string sName) => Mac.Image.LoadImage(sName);
	}
}
