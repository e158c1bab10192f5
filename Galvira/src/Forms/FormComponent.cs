using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;

namespace Galvira.Forms
{
	/// <summary>
	/// One row of a form: a label, the control, the mandatory marker, an accessory button and a
	/// read-only view shown in place of the control while the component is disabled. A component
	/// joins its panel when it is created.
	/// </summary>
	public abstract class FormComponent : IDisposable
	{
		#region Data

		private readonly FormPanelImpl m_aForm;
		private string m_sText;
		private string m_sHint;
		private bool m_fMandatory;
		private bool m_fEnabled = true;
		private bool m_fVisible = true;
		private FormComponentRowView m_aComponentView;
		private NSView m_aControl;
		private NSButton m_aMandatoryButton;
		private NSView m_aReadOnlyView;
		private NSTextField m_aLabelField;

		#endregion

		protected FormComponent(FormPanelImpl aParentFormPanel)
		{
			m_aForm = aParentFormPanel;
			m_aForm.AddComponent(this);
		}

		public event EventHandler TextChanged;
		public event EventHandler EnabledChanged;

		#region Properties

		public FormPanelImpl Form => m_aForm;

		/// <summary>The text left of the control; null for none.</summary>
		public string Label { get; set; }

		public int MinLength { get; set; }

		public FormComponentRowView FormComponentView => m_aComponentView;

		protected AppThemeImpl AppTheme => AppThemeImpl.Singleton;

		public string Text
		{
			get { return m_sText; }
			set
			{
				if (value != m_sText)
				{
					m_sText = value;
					SetInput(value);
					OnTextChanged(EventArgs.Empty);
				}
			}
		}

		public int TextLength => m_sText?.Length ?? 0;

		public string Hint
		{
			get { return m_sHint; }
			set
			{
				m_sHint = value;
				OnHintChanged(EventArgs.Empty);
			}
		}

		public bool Mandatory
		{
			get { return m_fMandatory; }
			set
			{
				m_fMandatory = value;
				_UpdateMandatoryButton();
			}
		}

		public bool Enabled
		{
			get { return m_fEnabled; }
			set
			{
				if (value != m_fEnabled)
				{
					m_fEnabled = value;
					OnEnabledChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>Enabled, and the form is not shown read-only.</summary>
		public bool EffectiveEnabled => m_fEnabled && !m_aForm.ReadOnly;

		public bool Visible
		{
			get { return m_fVisible; }
			set
			{
				if (value != m_fVisible)
				{
					m_fVisible = value;
					if (m_aComponentView != null)
					{
						m_aComponentView.Hidden = !value;
					}
					OnVisibleChanged(EventArgs.Empty);
				}
			}
		}

		public virtual bool HasReadOnlyView => m_aReadOnlyView != null;

		/// <summary>Whether the component holds no value; a mandatory one must not.</summary>
		public virtual bool IsEmpty => string.IsNullOrEmpty(m_sText);

		/// <summary>Why the value is not acceptable, or null.</summary>
		public virtual string ErrorText
		{
			get
			{
				if (m_fMandatory && IsEmpty)
				{
					return Banking4.Txt.Get("FormComponent_Mandatory");
				}
				if (MinLength > 0 && TextLength > 0 && TextLength < MinLength)
				{
					return Banking4.Txt.Format("FormComponent_MinLength", MinLength);
				}
				return null;
			}
		}

		/// <summary>Visible, enabled components must have no error text.</summary>
		public bool IsAcceptable => !m_fVisible || !EffectiveEnabled || ErrorText == null;

		#endregion

		#region Platform part

		public abstract NSView GetControl();

		public virtual NSView GetKeyView() => GetControl();

		/// <summary>The button beside the control that opens a helper or a choice; null for none.</summary>
		public virtual NSButton GetAccessoryButton() => null;

		public virtual void SetNextKeyView(NSView aView)
		{
			if (GetKeyView() != null)
			{
				GetKeyView().NextKeyView = aView;
			}
		}

		public virtual void Select()
		{
			NSView aView = GetKeyView();
			if (aView?.Window != null)
			{
				aView.Window.MakeFirstResponder(aView);
			}
		}

		public virtual NFloat GetComponentHeight() => GetControl()?.Frame.Height ?? 0;

		/// <summary>Shows sInputText in the control when the text is set by the program.</summary>
		protected virtual void SetInput(string sInputText)
		{
		}

		/// <summary>Fills the read-only view from the value.</summary>
		public virtual void SetReadOnlyValue(NSView aReadOnly)
		{
			if (aReadOnly is NSTextField aField)
			{
				aField.StringValue = m_sText ?? string.Empty;
			}
		}

		protected virtual void SetAccessibilty()
		{
			if (GetControl() != null)
			{
				GetControl().AccessibilityLabel = Label;
			}
		}

		#endregion

		#region Events

		protected virtual void OnTextChanged(EventArgs e)
		{
			_UpdateMandatoryButton();
			TextChanged?.Invoke(this, e);
			m_aForm.UpdateAcceptable();
		}

		protected virtual void OnEnabledChanged(EventArgs e)
		{
			_ShowReadOnly();
			EnabledChanged?.Invoke(this, e);
			m_aForm.UpdateAcceptable();
		}

		protected virtual void OnVisibleChanged(EventArgs e)
		{
			m_aForm.UpdateAcceptable();
		}

		protected virtual void OnHintChanged(EventArgs e)
		{
		}

		#endregion

		#region Building the view

		public NSButton CreateMandatoryButton()
		{
			NSButton aButton = new NSButton(new CGRect(0, 0, 16, 16));
			aButton.Bordered = false;
			aButton.Title = "*";
			return aButton;
		}

		public NSButton CreateAccessoryButton(FormAccessory nAccessory)
		{
			NSButton aButton = new NSButton(new CGRect(0, 0, 24, 22));
			aButton.Title = nAccessory == FormAccessory.Edit ? "…" : "▾";
			aButton.Hidden = nAccessory == FormAccessory.None;
			return aButton;
		}

		public NSButton CreateAccessoryButton(NSImage aImage)
		{
			NSButton aButton = CreateAccessoryButton(FormAccessory.Choose);
			aButton.Image = aImage;
			return aButton;
		}

		/// <summary>The marker shows while a mandatory value is missing; a click on it shows why in a popover.</summary>
		public void SetUpMandatoryButton(NSButton aButton)
		{
			m_aMandatoryButton = aButton;
			aButton.Activated += (sender, e) =>
			{
				string sError = ErrorText;
				if (sError != null)
				{
					PopoverHelper.GetMandatoryPopover(sError).Show(new CGRect(), aButton, NSRectEdge.MaxXEdge);
				}
			};
			_UpdateMandatoryButton();
		}

		/// <summary>What the user types into aField becomes the component's text.</summary>
		public void SetupEditTextEvents(NSTextField aField)
		{
			aField.Changed += (sender, e) =>
			{
				if (aField.StringValue != m_sText)
				{
					m_sText = aField.StringValue;
					OnTextChanged(EventArgs.Empty);
				}
			};
		}

		/// <summary>Shows the text in the component's edit field.</summary>
		public void SetEditTextInput(string sInputText)
		{
			if (m_aControl is NSTextField aField)
			{
				aField.StringValue = sInputText ?? string.Empty;
			}
		}

		public void SetComponentView(NSView aControl, NSButton aMandatoryButton)
		{
			SetComponentView(aControl, aMandatoryButton, null, null);
		}

		public void SetComponentView(NSView aControl, NSButton aMandatoryButton, NSButton aAccessoryButton)
		{
			SetComponentView(aControl, aMandatoryButton, aAccessoryButton, null);
		}

		/// <summary>Puts the label, the control, its buttons and the read-only view into the row of the form.</summary>
		public void SetComponentView(NSView aControl, NSButton aMandatoryButton, NSButton aAccessoryButton, NSView aReadOnlyView)
		{
			m_aControl = aControl;
			m_aReadOnlyView = aReadOnlyView;
			m_aComponentView = new FormComponentRowView(this);
			foreach (NSView aView in new NSView[] { aControl, aReadOnlyView, aMandatoryButton, aAccessoryButton })
			{
				if (aView != null)
				{
					m_aComponentView.AddSubview(aView);
				}
			}
			m_aMandatoryButton = aMandatoryButton ?? m_aMandatoryButton;
			_UpdateMandatoryButton();
			_ShowReadOnly();
		}

		/// <summary>Lays out the row: label column, then control, marker and accessory button.</summary>
		internal void LayoutRow(NFloat nWidth, NFloat nLabelWidth)
		{
			if (Label != null && m_aLabelField == null)
			{
				m_aLabelField = ElementFactory.CreateLabel(Label, false);
				m_aComponentView.AddSubview(m_aLabelField);
				SetAccessibilty();
			}
			NFloat nHeight = GetComponentHeight();
			NFloat x = 0;
			if (m_aLabelField != null)
			{
				m_aLabelField.Frame = new CGRect(0, 0, nLabelWidth, m_aLabelField.Frame.Height);
				x = nLabelWidth + 8;
			}
			NFloat nControlWidth = nWidth - x - 48;
			foreach (NSView aView in new NSView[] { m_aControl, m_aReadOnlyView })
			{
				if (aView != null)
				{
					aView.Frame = new CGRect(x, 0, nControlWidth, aView == m_aControl ? nHeight : aView.Frame.Height);
				}
			}
			NFloat nButtonX = x + nControlWidth + 4;
			foreach (NSView aView in m_aComponentView.Subviews)
			{
				if (aView is NSButton && aView != m_aControl)
				{
					aView.SetFrameOrigin(new CGPoint(nButtonX, 0));
					nButtonX += aView.Frame.Width + 4;
				}
			}
			m_aComponentView.Frame = new CGRect(m_aComponentView.Frame.X, m_aComponentView.Frame.Y, nWidth, nHeight);
		}

		private void _UpdateMandatoryButton()
		{
			if (m_aMandatoryButton != null)
			{
				m_aMandatoryButton.Hidden = !(m_fMandatory && EffectiveEnabled && ErrorText != null);
			}
		}

		private void _ShowReadOnly()
		{
			if (m_aReadOnlyView != null && m_aControl != null)
			{
				bool fReadOnly = !EffectiveEnabled && HasReadOnlyView;
				m_aComponentView.SetReadOnlyMode(fReadOnly);
				if (fReadOnly)
				{
					SetReadOnlyValue(m_aReadOnlyView);
				}
			}
			_UpdateMandatoryButton();
		}

		internal NSView ReadOnlyView => m_aReadOnlyView;

		internal NSView Control => m_aControl;

		internal void SetReadOnlyView(NSView aReadOnlyView)
		{
			m_aReadOnlyView = aReadOnlyView;
			m_aComponentView.AddSubview(aReadOnlyView);
			_ShowReadOnly();
		}

		#endregion

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool fDisposing)
		{
		}
	}

	/// <summary>The row view of a component in the form; y runs down.</summary>
	public class FormComponentRowView : NSView
	{
		public FormComponentRowView(FormComponent aComponent)
		{
			Component = aComponent;
		}

		public FormComponent Component { get; }

		/// <summary>What the row shows in place of the control while the component is disabled.</summary>
		public NSView ReadOnlyView => Component.ReadOnlyView;

		public void SetReadOnlyView(NSView aReadOnlyView) => Component.SetReadOnlyView(aReadOnlyView);

		/// <summary>Shows the read-only view in place of the control, or the control again.</summary>
		public void SetReadOnlyMode(bool fReadOnly)
		{
			if (ReadOnlyView != null && Component.Control != null)
			{
				Component.Control.Hidden = fReadOnly;
				ReadOnlyView.Hidden = !fReadOnly;
			}
		}

		public override bool IsFlipped => true;
	}
}
