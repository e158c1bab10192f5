using System;
using System.Collections.Generic;
using System.Globalization;
using Galvira.AppBase;

namespace Galvira.FinModel
{
	#region ModelObject

	/// <summary>The table side of a model object: its values by column tag, their text and order.</summary>
	public abstract partial class ModelObject
	{
		/// <summary>The row the object has in the table that last listed it; -1 when none.</summary>
		public int RowNumber { get; set; } = -1;

		/// <summary>A ghost is an object shown for information only, such as a planned one; none of the model's objects is.</summary>
		public virtual bool IsGhost => false;

		/// <summary>The value the object shows in the column of this tag; null for a tag it has no value for.</summary>
		public virtual object GetTableValue(string sTag)
		{
			return null;
		}

		/// <summary>The text of a table value in a column of that kind, in the user's culture.</summary>
		public virtual string FormatTableValue(TableColumnInfo aColumnInfo, object aValue)
		{
			switch (aValue)
			{
				case null:
					return null;
				case decimal dValue when aColumnInfo.DataType == TableColumnDataType.Numeric:
					return dValue.ToString("N2", CultureInfo.CurrentCulture);
				case DateTime tValue:
					return tValue.ToString("d", CultureInfo.CurrentCulture);
				default:
					return Convert.ToString(aValue, CultureInfo.CurrentCulture);
			}
		}

		/// <summary>Whether the object is in a list of the model it can be deleted from.</summary>
		public bool CanDelete => m_aOwnerList != null;

		/// <summary>Takes the object out of the model's list that holds it.</summary>
		public void Delete()
		{
			m_aOwnerList?.RemoveItem(this);
		}

		/// <summary>Orders objects by their values of the column; objects without a value come first, or last in descending order.</summary>
		public static IComparer<T> CreateComparer<T>(string sTag, TableSortOrder nSortOrder) where T : ModelObject
		{
			int nSign = nSortOrder == TableSortOrder.Descending ? -1 : 1;
			return Comparer<T>.Create((a, b) => nSign * _Compare(a.GetTableValue(sTag), b.GetTableValue(sTag)));
		}

		private static int _Compare(object a, object b)
		{
			if (a == null || b == null)
			{
				return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			}
			if (a is string || !(a is IComparable) || a.GetType() != b.GetType())
			{
				return string.Compare(a.ToString(), b.ToString(), CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
			}
			return ((IComparable)a).CompareTo(b);
		}
	}

	/// <summary>Model objects picked together, such as the selected rows of a table; it does not own them.</summary>
	public class ModelObjectList : List<ModelObject>
	{
		public ModelObjectList()
		{
		}

		public ModelObjectList(IEnumerable<ModelObject> vObjects) : base(vObjects)
		{
		}
	}

	#endregion

	#region ModelIcon

	/// <summary>The sign drawn over a model icon.</summary>
	public enum ModelIconOverlay
	{
		None,
		Warn,
		Cancel,
	}

	public static class ModelIconOverlayExtensions
	{
		public static AppThemeColors GetOverlayColor(this ModelIconOverlay nOverlay)
		{
			return nOverlay == ModelIconOverlay.Cancel ? AppThemeColors.Error : AppThemeColors.Warning;
		}

		/// <summary>The mask that clears the icon under the overlay; the cancel sign has its own.</summary>
		public static string GetOverlayMaskIconName(this ModelIconOverlay nOverlay)
		{
			return nOverlay == ModelIconOverlay.Cancel ? "OverlayMaskCancel" : "OverlayMask";
		}

		public static string GetOverlayIconName(this ModelIconOverlay nOverlay)
		{
			return "Overlay" + nOverlay;
		}
	}

	/// <summary>The icon a model object shows in a table column, with its overlay and tooltip text.</summary>
	public class ModelIcon
	{
		public ModelIcon(string sIconName, ModelIconOverlay nOverlay, string sIconText)
		{
			IconName = sIconName;
			IconOverlay = nOverlay;
			IconText = sIconText;
		}

		public string IconName { get; }
		public ModelIconOverlay IconOverlay { get; }
		public string IconText { get; }

		public override string ToString() => IconText ?? string.Empty;
	}

	#endregion

	#region Categories and standing orders

	/// <summary>An object that has a category.</summary>
	public interface ICategorizableObject
	{
		string Category { get; set; }
	}

	/// <summary>The state of a standing order in the low 16 bits of its State; bits above are flags.</summary>
	public enum AcctStoState
	{
	}

	/// <summary>A standing order of an account.</summary>
	public class AcctSto : ModelObject
	{
		private AcctStoState m_nState;

		public AcctSto(Model aModel) : base(aModel)
		{
		}

		public AcctStoState State
		{
			get { return m_nState; }
			set { SetValue(ref m_nState, value); }
		}
	}

	#endregion
}
