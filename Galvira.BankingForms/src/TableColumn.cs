/*
 * Saves and restores table column settings as text. Each column is written as
 * "identifier,visible,width", and columns are joined by '|' under a settings key. SaveConfig
 * writes the current columns through App settings, and GetConfigColumns reads them back into
 * Column instances in the saved order, with hidden state and width restored.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Galvira.FinModel;
using Galvira.AppBase;
using Galvira.Mac;

namespace Galvira.BankingForms
{
	public class Column : NSTableColumn
	{
		public String DisplayName;
		public TableColumn TableColumn;

		public Column(NativeHandle ptr) : base(ptr)
		{
		}

		public Column(String identifier) : base(identifier)
		{
		}
	}

	public class ColumnConfig
	{
		String m_sIdentifier;
		Int32 m_nVisible;
		Int32 m_nWidth;

		public ColumnConfig(String sConfigCsv)
		{
			// Fields after the third are ignored, and a missing or unparsable number stays 0. For
			// example, "Amount,1" is visible with width 0, and "Amount,x,120" is hidden with width
			// 120. A null or empty string leaves the identifier null.
			if (sConfigCsv != null && sConfigCsv != "") {
				var vStrs = sConfigCsv.Split(',');
				for (var i = 0; i < vStrs.Length; i++) {
					var sStr = vStrs[i];
					switch (i) {
						case 0:
							m_sIdentifier = sStr;
							break;
						case 1:
							Int32.TryParse(sStr, out m_nVisible);
							break;
						case 2:
							Int32.TryParse(sStr, out m_nWidth);
							break;
					}
				}
			}
		}

		public ColumnConfig(NSTableColumn aCol)
		{
			m_sIdentifier = aCol.Identifier;
			// The width is truncated to a whole number, and a hidden column stores 0.
			m_nWidth = (Int32)aCol.Width;
			m_nVisible = aCol.Hidden ? 0 : 1;
		}

		public static Column GetNewColumn(String sConfigCsv)
		{
			var aConfig = new ColumnConfig(sConfigCsv);
			return new Column(aConfig.Identifier) { Hidden = !aConfig.Visible, Width = aConfig.Width };
		}

		public String Identifier { get { return m_sIdentifier; } }

		public Boolean Visible
		{
			get { return m_nVisible != 0; }
			set { m_nVisible = value ? 1 : 0; }
		}

		public Int32 Width
		{
			get { return m_nWidth; }
			set { m_nWidth = value; }
		}

		public override String ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append(m_sIdentifier);
			sb.Append(',');
			sb.Append(m_nVisible);
			sb.Append(',');
			sb.Append(m_nWidth);
			return sb.ToString();
		}

		public static void SaveConfig(String sConfigTableName, NSTableColumn[] aCols)
		{
			// Two columns give, for example, "Date,1,80|Amount,0,120"; an empty array stores an
			// empty string.
			var sb = new System.Text.StringBuilder();
			foreach(var aCol in aCols) {
				if(sb.Length > 0) {
					sb.Append('|');
				}
				sb.Append(new ColumnConfig(aCol).ToString());
			}
			App.Singleton.Settings.SetValue(sConfigTableName, sb.ToString());
		}
		
		public static Column[] GetConfigColumns(String sConfigTableName)
		{
			var sJoinedConfigs = App.Singleton.Settings.GetValue(sConfigTableName);
			// A missing or empty setting yields no columns; otherwise each '|' segment becomes one
			// column.
			if(String.IsNullOrEmpty(sJoinedConfigs)) {
				return new Column[0];
			}

			var vConfigs = sJoinedConfigs.Split('|');
			var vCols = new List<Column>();
			foreach(var sConfig in vConfigs) {
				var aCol = GetNewColumn(sConfig);
				vCols.Add(aCol);
			}
			return vCols.ToArray();
		}
	}
}
