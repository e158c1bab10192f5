using System;
using Galvira.FinModel;

namespace Galvira.Forms
{
	/// <summary>
	/// A table of model objects in a form: the form gives it the layout of its columns and the
	/// objects to show.
	/// </summary>
	public abstract class TableViewComponent : FormComponent
	{
		private TableLayout m_aTableLayout;
		private ModelObjectList m_vModelObjects = new ModelObjectList();

		protected TableViewComponent(FormPanelImpl aPanel) : base(aPanel)
		{
		}

		public TableLayout TableLayout
		{
			get { return m_aTableLayout; }
			set
			{
				m_aTableLayout = value;
				OnTableLayoutChanged(EventArgs.Empty);
			}
		}

		/// <summary>The objects shown; never null.</summary>
		public ModelObjectList ModelObjects
		{
			get { return m_vModelObjects; }
			set
			{
				m_vModelObjects = value;
				OnModelObjectsChanged(EventArgs.Empty);
			}
		}

		public override bool IsEmpty => m_vModelObjects.Count == 0;

		protected virtual void OnTableLayoutChanged(EventArgs e)
		{
		}

		protected virtual void OnModelObjectsChanged(EventArgs e)
		{
			Form.UpdateAcceptable();
		}
	}
}
