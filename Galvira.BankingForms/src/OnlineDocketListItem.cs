/*
 * Holds the text and status icon of one docket line, for the table source and the cell.
 */
using CoreGraphics;
using Foundation;
using AppKit;

using Galvira.FinModel;

namespace Galvira.BankingForms
{
	public sealed class OnlineDocketListItem
	{
		public string Text;
		public OnlineDocketIcon Icon;
		
		public OnlineDocketListItem(string sText, OnlineDocketIcon nIcon)
		{
			Text = sText;
			Icon = nIcon;
		}
	}
}
