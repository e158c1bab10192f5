/*
 * Looks up localized texts from the "Galvira.Text" resources in the executing assembly, shows them
 * in message boxes, and offers small string helpers for trimming, integer parsing and splitting on
 * several separators.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;

namespace Galvira.Banking4
{
	sealed class Txt
	{
		static Txt()
		{
			Assembly vAssembly = Assembly.GetExecutingAssembly();
			// Created once in the static constructor, so every lookup shares this manager.
			g_aTextResource = new ResourceManager("Galvira.Text", vAssembly);
			// The caption defaults to the assembly name until it is set.
			g_sCaption = vAssembly.GetName().Name;
		}

		//---

		public static string Caption
		{
			get { return g_sCaption; }
			set { g_sCaption = value; }
		}

		/// <summary>
		/// Null stays null, and whitespace-only text becomes null; " ab " gives "ab".
		/// </summary>
		public static string Trim(string s)
		{
			if (s != null)
			{
				s = s.Trim();
				if (s.Length == 0)
				{
					s = null;
				}
			}
			return s;
		}

		/// <summary>
		/// Returns nDefault for null, empty, non-numeric or out-of-range input; "12" gives 12, "x"
		/// gives nDefault.
		/// </summary>
		public static int TryParseInt32(string s, int nDefault)
		{
			if (s != null && s != "")
			{
				try
				{
					nDefault = Int32.Parse(s);
				}
				catch {}
			}
			return nDefault;
		}

		public static string Get(string sResName)
		{
			if (sResName == null || sResName == string.Empty)
			{
				return null;
			}
			string sResValue = (string)g_aTextResource.GetObject(sResName);
			if (sResValue == null)
			{
				// A missing resource returns its own key, whereas TryGet returns null.
				return sResName;
			}
			return sResValue;
		}

		public static string TryGet(string sResName)
		{
			if (sResName == null || sResName == string.Empty)
			{
				return null;
			}
			return g_aTextResource.GetObject(sResName) as string;
		}

		public static string Format(string sResName, params object[] vaParams)
		{
			return string.Format(Get(sResName), vaParams);
		}

		public static void ShowError(string sResName, params object[] vaParams)
		{
			// With no parameters, string.Format is skipped, so braces in the text appear
			// literally.
			MsgBox.ShowError((vaParams.Length == 0) ? Get(sResName) : Format(sResName, vaParams));
		}

		public static void ShowInfo(string sResName, params object[] vaParams)
		{
			MsgBox.ShowInfo(vaParams.Length == 0 ? Get(sResName) : Format(sResName, vaParams));
		}


		public static string[] Split(string sString, string[] vsSeparator)
		{
			return Split(sString, vsSeparator, false);
		}

		public static string[] Split(string sString, string[] vsSeparator, bool fRemoveEmptyEntries)
		{
            System.Collections.Generic.List<string> listStrings = new System.Collections.Generic.List<string>();
			if (sString == null)
			{
				throw new ArgumentNullException();
			}
			int nIndex = 0;
			while (true)
			{
				string sNext = null;
				int nNext = -1;
				// Finds the earliest separator at or after nIndex; on a tie, the strict < keeps
				// the one listed first, and null or empty separators are skipped.
				foreach (string sSeparator in vsSeparator)
				{
                    if (sSeparator != null && sSeparator.Length > 0)
					{
						int nFind = sString.IndexOf(sSeparator, nIndex);
						if (nFind >= 0)
						{
							if (nNext < 0 || nFind < nNext)
							{
								sNext = sSeparator;
								nNext = nFind;
							}
						}
					}
				}
				if (nNext < 0)
				{//no more separators found
					break;
				}
				else
				{
					int nLength = nNext - nIndex;
                    string sSubString = sString.Substring(nIndex, nLength);
                    if (!fRemoveEmptyEntries || sSubString.Length > 0)
                    {
                        listStrings.Add(sSubString);
                    }
					// Continues after the matched separator; "a,,b" split on "," gives "a", "",
					// "b", or "a", "b" when empty entries are removed.
					nIndex = nNext + sNext.Length;
				}
			}
            // The remainder after the last separator is always kept unless it is empty and empties
            // are removed.
            string sRest = sString.Substring(nIndex);
            if (!fRemoveEmptyEntries || sRest.Length > 0)
            {
                listStrings.Add(sRest);
            }
            return listStrings.ToArray();
		}


		private static ResourceManager g_aTextResource;
		private static string g_sCaption;
	}
}
