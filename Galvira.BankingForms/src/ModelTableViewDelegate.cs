using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;
using Galvira.FinModel;

namespace Galvira.BankingForms
{
	/// <summary>Gives the menu for a mouse event on a ModelTableView.</summary>
	internal delegate NSMenu MenuForEventDelegate(NSEvent aEvent);

	/// <summary>
	/// Makes the cells and rows of a ModelTableView from its source: icon columns show the object's
	/// image, the others its formatted table value. Passes selection changes on to the table and
	/// saves the columns when the user resizes one.
	/// </summary>
	internal class ModelTableViewDelegate : NSTableViewDelegate
	{
		private const float g_nIMAGEPADDING = 2;

		public override NSView GetViewForItem(NSTableView aTableView, NSTableColumn aTableColumn, nint nRow)
		{
			ModelTableView aTable = (ModelTableView)aTableView;
			ModelTableViewSource aSource = (ModelTableViewSource)aTable.DataSource;
			ModelObject aObject = aTable.ModelViewTableSource.GetObject((int)nRow);
			if (aObject == null)
			{
				return null;
			}
			object aValue = aSource.GetValue(aTable, aTableColumn, (int)nRow);
			NSView aView;
			if (TableIconHelper.IsIcon(aTableColumn.Identifier))
			{
				ModelTableViewImageView aImageView = new ModelTableViewImageView(aTableColumn.Width, aTable.RowHeight, g_nIMAGEPADDING);
				aImageView.Reset();
				if (TableIconHelper.GetIcon(aTableColumn.Identifier, aObject) is ModelTableViewImage aImage)
				{
					aImageView.ImageValue = aImage.Image;
					aImageView.Tooltip = aImage.ToolTip;
				}
				aView = aImageView;
			}
			else
			{
				TableColumn aColumn = (aTableColumn as Column)?.TableColumn;
				NSTextField aField = new NSTextField(new CGRect(0, 0, aTableColumn.Width, aTable.RowHeight));
				aField.Editable = false;
				aField.Bordered = false;
				aField.DrawsBackground = false;
				aField.Alignment = aTableColumn.HeaderCell.Alignment;
				aField.TextColor = aObject.IsGhost ? AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary : AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;
				aField.StringValue = (aColumn != null ? aObject.FormatTableValue(aColumn.ColumnInfo, aValue) : aValue?.ToString()) ?? string.Empty;
				aView = aField;
			}
			return aSource.CustomViewFormatting(aView, aTableColumn, aValue, nRow);
		}

		public override NSTableRowView CoreGetRowView(NSTableView aTableView, nint nRow)
		{
			return new NSTableRowView { BackgroundColor = ((ModelTableViewSource)aTableView.DataSource).GetRowColour(aTableView, nRow) };
		}

		public override void SelectionDidChange(NSNotification aNotification)
		{
			(aNotification.Object as ModelTableView)?.RaiseSelectionChanged();
		}

		public override void ColumnDidResize(NSNotification aNotification)
		{
			if (aNotification.Object is ModelTableView aTable)
			{
				aTable.SaveColumnConfig(aTable.TableColumns());
			}
		}
	}

	/// <summary>A rounded label with a short text, such as the summary of a selection.</summary>
	public class BadgeView : NSView
	{
		private readonly NSTextField m_aText;
		private NSColor m_aBackgroundColor;

		public BadgeView(nfloat nHeight) : base(new CGRect(0, 0, nHeight, nHeight))
		{
			m_aText = new NSTextField(new CGRect(0, 0, 0, nHeight));
			m_aText.Editable = false;
			m_aText.Bordered = false;
			m_aText.Bezeled = false;
			m_aText.DrawsBackground = false;
			m_aText.Alignment = NSTextAlignment.Center;
			m_aText.Font = NSFont.SystemFontOfSize(NSFont.SmallSystemFontSize);
			AddSubview(m_aText);
			WantsLayer = true;
			Layer.CornerRadius = nHeight / 2;
		}

		/// <summary>The space between the text and the edge, left and right (Width) and above and below (Height).</summary>
		public CGSize Padding { get; set; }

		public NSColor BackgroundColor
		{
			get { return m_aBackgroundColor; }
			set
			{
				m_aBackgroundColor = value;
				Layer.BackgroundColor = value?.CGColor;
			}
		}

		public NSColor TextColor
		{
			get { return m_aText.TextColor; }
			set { m_aText.TextColor = value; }
		}

		/// <summary>The text; the badge is made as wide as the text needs.</summary>
		public string StringValue
		{
			get { return m_aText.StringValue; }
			set
			{
				m_aText.StringValue = value;
				CGSize tText = m_aText.SizeThatFits(CGSize.Empty);
				m_aText.Frame = new CGRect(Padding.Width, Padding.Height, tText.Width, Frame.Height - 2 * Padding.Height);
				SetFrameSize(new CGSize(tText.Width + 2 * Padding.Width, Frame.Height));
			}
		}
	}

	/// <summary>The key equivalents of command keys on the Mac: Control of the command is Command.</summary>
	public static class CommandShortcutKeyMac
	{
		/// <summary>The letter of a letter key, in lower case; other keys have no key equivalent.</summary>
		public static string GetKeyCode(this CommandShortcutKey nKeys)
		{
			CommandShortcutKey nKey = nKeys & CommandShortcutKey.Mask;
			if (nKey >= CommandShortcutKey.A && nKey <= CommandShortcutKey.Z)
			{
				return ((char)('a' + (nKey - CommandShortcutKey.A))).ToString();
			}
			return string.Empty;
		}

		public static NSEventModifierMask GetOptionCode(this CommandShortcutKey nKeys)
		{
			NSEventModifierMask nMask = 0;
			if (nKeys.HasFlag(CommandShortcutKey.Control))
			{
				nMask |= NSEventModifierMask.CommandKeyMask;
			}
			if (nKeys.HasFlag(CommandShortcutKey.Shift))
			{
				nMask |= NSEventModifierMask.ShiftKeyMask;
			}
			if (nKeys.HasFlag(CommandShortcutKey.Alt))
			{
				nMask |= NSEventModifierMask.AlternateKeyMask;
			}
			return nMask;
		}
	}
}
