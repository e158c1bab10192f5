using System;
using System.Linq;

namespace Galvira.FinModel
{
	/// <summary>The coloured flag an entry of an account statement may carry.</summary>
	public enum AcctStmtEntryFlag
	{
		None,
		Red,
		Orange,
		Yellow,
		Green,
		Blue,
		Purple,
		Gray,
	}

	/// <summary>A flag with the text it is offered with.</summary>
	public class AcctStmtEntryFlagItem
	{
		public AcctStmtEntryFlagItem(AcctStmtEntryFlag nFlag)
		{
			Flag = nFlag;
		}

		/// <summary>Every flag, no flag first.</summary>
		public static AcctStmtEntryFlagItem[] AllItems => Enum.GetValues<AcctStmtEntryFlag>().Select(nFlag => new AcctStmtEntryFlagItem(nFlag)).ToArray();

		public AcctStmtEntryFlag Flag { get; }

		public string Description => Banking4.Txt.Get("AcctStmtEntryFlag_" + Flag);
	}

	/// <summary>The icon of a category: the name of its image and the category it stands for.</summary>
	public class CategoryIcon
	{
		public CategoryIcon(string sIconName, string sCategoryName)
		{
			IconName = sIconName;
			CategoryName = sCategoryName;
		}

		public string IconName { get; }

		public string CategoryName { get; }
	}
}
