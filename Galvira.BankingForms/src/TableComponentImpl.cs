/*
 * Shows model objects as a scrollable table inside a form. The ViewTableComponentSource supplies
 * the rows, and the component refreshes them when the model objects or the table layout change.
 * The height follows the row count up to m_nMaxRowCount rows, after which the table scrolls.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	public class TableComponentImpl : TableViewComponent
	{
		#region Data

		private ScrollableModelTableView 	m_aScrollableModelTableView;
		private BaseModelTableSource 		m_aTabelSource;
		private ModelTableView 				m_aTableView;
		/// <summary>
		/// The largest number of rows that sets the component's height. Further rows scroll.
		/// </summary>
		private int							m_nMaxRowCount = 15;

		#endregion

		#region TableViewComponent Members
		public TableComponentImpl( FormPanelImpl aPanel )
			: base( aPanel )
		{
			m_aTabelSource = new ViewTableComponentSource( this, Form );
			// The table starts at the form's content width and 200 points high, until the form
			// lays it out.
			m_aScrollableModelTableView = new ScrollableModelTableView( new CGRect( 0, 0, Form.GetContentWidth(), 200 ), m_aTabelSource, ModelSession.Singleton.Model );
			m_aTableView = m_aScrollableModelTableView.ModelTableView;
			SetComponentView( m_aScrollableModelTableView, null, null );
		}
		
		protected override void OnTableLayoutChanged( EventArgs e )
		{
			base.OnTableLayoutChanged( e );
			m_aTabelSource.TableLayout = TableLayout;
			// The columns are rebuilt after the source has taken the new layout.
			m_aTableView.ResetColumns();
		}
		
		public override bool HasReadOnlyView { 
			get {
				return false;
			}
		}
		protected override void OnModelObjectsChanged( EventArgs e )
		{
			if( m_aTabelSource != null )
			{
				// The cache is reloaded before ReloadData so the table reads the new rows. The
				// form is laid out last, since the height depends on the row count.
				m_aTabelSource.ReloadCache();
				m_aTableView.ReloadData();
				Form.Layout();
			}
			base.OnModelObjectsChanged( e );
		}

		/// <summary>
		/// With 40 rows the height is that of 15 rows. With 8 rows it is the height of the whole
		/// table.
		/// </summary>
		public override NFloat GetComponentHeight()
		{
			if( m_aScrollableModelTableView.ModelTableView.RowCount > m_nMaxRowCount )
			{
				return m_aScrollableModelTableView.ModelTableView.GetTableSize( m_nMaxRowCount ).Height;
			}
			else
			{
				return m_aScrollableModelTableView.ModelTableView.GetTableSize().Height;
			}
		}

		public override NSView GetControl()
		{
			return m_aTableView;
		}
		
		protected override void SetAccessibilty()
		{
		}

		public override NSView GetKeyView()
		{
			return m_aTableView;
		}

		public override void SetNextKeyView( NSView aView )
		{
			if( m_aTableView != null )
			{
				m_aTableView.NextKeyView = aView;
			}
		}
		
		public override void Select()
		{
		}

		protected override void OnEnabledChanged( EventArgs e )
		{
			base.OnEnabledChanged( e );
			
		}

		protected override void OnVisibleChanged( EventArgs e )
		{
			bool	fVisible = Visible;
			if( m_aTableView != null )
			{
				// The table is hidden with the component, and the form is then laid out again.
				m_aTableView.Hidden = !fVisible;
			}
			Form.Layout();
			base.OnVisibleChanged( e );
		}
		#endregion
	}
}
