using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

namespace Galvira.Forms
{
	/// <summary>
	/// A form: created once (OnFormCreate adds its components in order), filled in from the object
	/// it edits (OnFormFillIn), checked while the user types (OnFormAcceptable), validated
	/// (OnFormValidate) and submitted (OnFormSubmit, which reads the form out and closes it).
	/// </summary>
	public abstract class FormPanelImpl
	{
		#region Data

		private const float c_nWIDTH = 480;
		private const float c_nMARGIN = 20;
		private const float c_nLABELWIDTH = 140;
		private const float c_nSPACING = 8;

		private readonly List<FormComponent> m_vComponents = new List<FormComponent>();
		private readonly FormPanelView m_aView;
		private bool m_fCreated;
		private IFormHost m_aHost;
		private object m_aObject;
		private FormMode m_nMode;
		private NSButton m_aSubmitButton;

		#endregion

		protected FormPanelImpl()
		{
			m_aView = new FormPanelView(new CGRect(0, 0, c_nWIDTH, 0));
		}

		#region Properties

		public string FormTitle { get; set; }

		public virtual string FormSubmitButtonText => Banking4.Txt.Get("OK");

		/// <summary>Whether the form offers its submit button when read-only too, for a choice about what it shows.</summary>
		public virtual bool FormSubmitsWhenRead => false;

		public NSView View => m_aView;

		/// <summary>The form with what its host put around it (the buttons), once it is shown.</summary>
		public NSView FullView => m_aView.Superview ?? m_aView;

		public IFormHost Host => m_aHost;

		public bool ReadOnly => m_nMode == FormMode.Read;

		/// <summary>The button that submits the form, enabled while the form is acceptable; its title follows FormSubmitButtonText.</summary>
		public NSButton SubmitButton
		{
			get { return m_aSubmitButton; }
			set
			{
				m_aSubmitButton = value;
				UpdateAcceptable();
			}
		}

		#endregion

		#region Overridables

		protected virtual void OnFormCreate()
		{
		}

		protected virtual void OnFormFillIn(object aObject)
		{
		}

		/// <summary>By default the form is acceptable when every component is.</summary>
		protected virtual bool OnFormAcceptable()
		{
			return m_vComponents.All(aComponent => aComponent.IsAcceptable);
		}

		/// <summary>A text returned is shown, and the form stays open.</summary>
		protected virtual string OnFormValidate(object aObject)
		{
			return null;
		}

		protected virtual void OnFormReadOut(object aObject)
		{
		}

		/// <summary>The host closed the form, submitted or not.</summary>
		protected virtual void OnFormClosed(bool fSubmitted)
		{
		}

		protected virtual void OnFormSubmit(object aObject, bool fAddObject, Action fnCloseForm)
		{
			FormReadOut(fAddObject);
			fnCloseForm();
		}

		#endregion

		#region Life cycle

		/// <summary>Creates the form once and fills it in from aObject for the host.</summary>
		internal void FormShow(IFormHost aHost, object aObject, FormMode nMode)
		{
			m_aHost = aHost;
			m_aObject = aObject;
			m_nMode = nMode;
			if (!m_fCreated)
			{
				m_fCreated = true;
				OnFormCreate();
			}
			OnFormFillIn(aObject);
			foreach (FormComponent aComponent in m_vComponents.Where(aComponent => ReadOnly))
			{
				aComponent.Enabled = false;
			}
			Layout();
			UpdateAcceptable();
		}

		internal void FormClosed(bool fSubmitted)
		{
			OnFormClosed(fSubmitted);
		}

		internal void AddComponent(FormComponent aComponent)
		{
			m_vComponents.Add(aComponent);
			Layout();
		}

		public void FormReadOut(bool fAddObject)
		{
			OnFormReadOut(m_aObject);
		}


		public void UpdateAcceptable()
		{
			if (m_aSubmitButton != null)
			{
				m_aSubmitButton.Title = FormSubmitButtonText;
				m_aSubmitButton.Enabled = ReadOnly || OnFormAcceptable();
			}
		}

		/// <summary>Validates and submits as the submit button does; fnCloseForm closes the form.</summary>
		public void FormSubmit(Action fnCloseForm)
		{
			if (!ReadOnly && !OnFormAcceptable())
			{
				return;
			}
			string sError = OnFormValidate(m_aObject);
			if (sError != null)
			{
				ShowAlert(FormTitle, sError, null);
				return;
			}
			OnFormSubmit(m_aObject, false, fnCloseForm);
		}

		#endregion

		#region Layout

		public NFloat GetContentWidth() => c_nWIDTH - 2 * c_nMARGIN;

		/// <summary>Stacks the visible components from the top.</summary>
		public void Layout()
		{
			NFloat y = c_nMARGIN;
			NSView aPrevious = null;
			foreach (FormComponent aComponent in m_vComponents)
			{
				NSView aRow = aComponent.FormComponentView;
				if (aRow == null)
				{
					continue;
				}
				if (aRow.Superview != m_aView)
				{
					m_aView.AddSubview(aRow);
				}
				if (!aComponent.Visible)
				{
					continue;
				}
				aComponent.LayoutRow(GetContentWidth(), c_nLABELWIDTH);
				aRow.SetFrameOrigin(new CGPoint(c_nMARGIN, y));
				y += aRow.Frame.Height + c_nSPACING;
				aPrevious?.NextKeyView = aComponent.GetKeyView();
				aPrevious = aComponent.GetKeyView() ?? aPrevious;
			}
			m_aView.SetFrameSize(new CGSize(c_nWIDTH, y + c_nMARGIN - c_nSPACING));
		}

		#endregion

		#region Components

		public FormLabelComponent AddHeader(string sText) => new FormLabelComponent(this, sText, true);

		public FormLabelComponent AddSmallText(string sText) => new FormLabelComponent(this, sText, false);

		public FormTextComponent AddTextComponent(string sLabel, FormTextInputMode nInputMode, FormAccessory nAccessory)
		{
			FormTextComponent aComponent = new FormTextComponent(this) { Label = sLabel };
			if (nAccessory != FormAccessory.None)
			{
				aComponent.FormComponentView.AddSubview(aComponent.CreateAccessoryButton(nAccessory));
			}
			return aComponent;
		}

		public FormTextComponent AddMultilineTextComponent(string sLabel) => new FormTextComponent(this) { Label = sLabel, MinMultipleLines = 3 };

		public FormPasswordComponent AddPasswordComponent(string sLabel) => new FormPasswordComponent(this) { Label = sLabel };

		public FormCheckBoxComponent AddCheckBoxComponent(string sLabel, string sText) => new FormCheckBoxComponent(this, sText) { Label = sLabel };

		public FormFileSaveComponent AddFileSaveComponent(string sLabel) => new FormFileSaveComponent(this) { Label = sLabel };

		public FormDateComponent AddDatePickerComponent(string sLabel) => new FormDateComponent(this) { Label = sLabel };

		#endregion

		#region Host

		public bool ShowForm(FormPanelImpl aPanel, object aObject, FormMode nMode) => m_aHost.ShowForm(aPanel, aObject, nMode);

		public void ShowAlert(string sTitle, string sText, Action fnDone) => m_aHost.ShowAlert(sTitle, sText, fnDone);

		public void ShowInfo(string sTitle, string sText, Action fnDone) => m_aHost.ShowInfo(sTitle, sText, fnDone);

		#endregion
	}

	/// <summary>The view of a form; y runs down.</summary>
	public class FormPanelView : NSView
	{
		public FormPanelView(CGRect tFrame) : base(tFrame)
		{
		}

		public override bool IsFlipped => true;
	}
}
