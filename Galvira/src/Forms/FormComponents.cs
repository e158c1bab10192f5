/*
 * Wraps AppKit controls as form components. A factory creates the text fields, secure fields and
 * pop-up buttons at a starting size. Each component creates its control, hands it to the base
 * FormComponent through SetComponentView, and reports user changes through OnTextChanged. The
 * password and file-save components reuse FormTextComponent: one passes a secure field, the other
 * adds a save panel on top of the text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Galvira.Forms
{
	/// <summary>
	/// Creates the controls of the form components.
	/// </summary>
	public static class FormComponentFactoryImpl
	{
		public static NSTextField CreateTextField()
		{
			// All three controls start 200 wide at a fixed height. Callers such as the credential
			// view resize them with SetFrameSize.
			return new NSTextField(new CGRect(0, 0, 200, 22));
		}

		public static NSSecureTextField CreateSecureTextField()
		{
			return new NSSecureTextField(new CGRect(0, 0, 200, 22));
		}

		public static NSPopUpButton CreateNSPopUpButton()
		{
			return new NSPopUpButton(new CGRect(0, 0, 200, 26), false);
		}
	}

	/// <summary>A header or a small text between the components.</summary>
	public class FormLabelComponent : FormComponent
	{
		private readonly NSTextField m_aLabel;

		public FormLabelComponent(FormPanelImpl aPanel, string sText, bool fHeader) : base(aPanel)
		{
			m_aLabel = fHeader ? ElementFactory.CreateLabel(sText, true) : ElementFactory.CreateMultiLineLabel(sText);
			SetComponentView(m_aLabel, null);
		}

		/// <summary>A text set later replaces the label's.</summary>
		protected override void SetInput(string sInputText)
		{
			m_aLabel.StringValue = sInputText ?? string.Empty;
		}

		public override NSView GetControl() => m_aLabel;

		/// <summary>
		/// The height is what the label needs at the form's content width, so a longer text can
		/// give a taller component.
		/// </summary>
		public override NFloat GetComponentHeight() => m_aLabel.SizeThatFits(new CGSize(Form.GetContentWidth(), 0)).Height;
	}

	/// <summary>A text field; with MinMultipleLines above 0 it shows that many lines.</summary>
	public class FormTextComponent : FormComponent
	{
		protected readonly NSTextField m_aTextField;

		public FormTextComponent(FormPanelImpl aPanel) : this(aPanel, FormComponentFactoryImpl.CreateTextField())
		{
		}

		protected FormTextComponent(FormPanelImpl aPanel, NSTextField aTextField) : base(aPanel)
		{
			m_aTextField = aTextField;
			NSButton aMandatoryButton = CreateMandatoryButton();
			SetupEditTextEvents(m_aTextField);
			SetComponentView(m_aTextField, aMandatoryButton);
			// SetUpMandatoryButton runs only after SetComponentView has received the button along
			// with the field.
			SetUpMandatoryButton(aMandatoryButton);
		}

		public int MinMultipleLines { get; set; }

		protected override void SetInput(string sInputText)
		{
			SetEditTextInput(sInputText);
		}

		public override NSView GetControl() => m_aTextField;

		public override NFloat GetComponentHeight()
		{
			// With MinMultipleLines 3 and a font whose default line height is 17, the height is 17
			// * 3 + 4 = 55. With 0 or less, the field's own frame height is used, which is 22 for
			// a field from the factory.
			return MinMultipleLines > 0 ? new NSLayoutManager().DefaultLineHeightForFont(m_aTextField.Font) * MinMultipleLines + 4 : m_aTextField.Frame.Height;
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			// The field follows EffectiveEnabled, and it is updated before the base class's
			// handling runs.
			m_aTextField.Enabled = EffectiveEnabled;
			base.OnEnabledChanged(e);
		}
	}

	public class FormPasswordComponent : FormTextComponent
	{
		public FormPasswordComponent(FormPanelImpl aPanel) : base(aPanel, FormComponentFactoryImpl.CreateSecureTextField())
		{
		}
	}

	public class FormCheckBoxComponent : FormComponent
	{
		private readonly NSButton m_aCheckBox;

		public FormCheckBoxComponent(FormPanelImpl aPanel, string sText) : base(aPanel)
		{
			m_aCheckBox = new NSButton(new CGRect(0, 0, 200, 18));
			m_aCheckBox.SetButtonType(NSButtonType.Switch);
			m_aCheckBox.Title = sText ?? string.Empty;
			// Clicks report the change through OnTextChanged, as setting Checked does.
			m_aCheckBox.Activated += (sender, e) => OnTextChanged(EventArgs.Empty);
			SetComponentView(m_aCheckBox, null);
		}

		public bool Checked
		{
			get { return m_aCheckBox.State == NSCellStateValue.On; }
			set
			{
				m_aCheckBox.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
				OnTextChanged(EventArgs.Empty);
			}
		}

		public override bool IsEmpty => !Checked;

		public override NSView GetControl() => m_aCheckBox;

		protected override void SetAccessibilty()
		{
			// The component's Label takes precedence; without one, the box's own title becomes its
			// accessible name.
			m_aCheckBox.AccessibilityLabel = Label ?? m_aCheckBox.Title;
		}
	}

	public class FormDateComponent : FormComponent
	{
		private readonly NSDatePicker m_aDatePicker;

		public FormDateComponent(FormPanelImpl aPanel) : base(aPanel)
		{
			m_aDatePicker = new NSDatePicker(new CGRect(0, 0, 120, 24));
			m_aDatePicker.DatePickerElements = NSDatePickerElementFlags.YearMonthDate;
			m_aDatePicker.Activated += (sender, e) => OnTextChanged(EventArgs.Empty);
			SetComponentView(m_aDatePicker, null);
		}

		/// <summary>The day picked, without time.</summary>
		public DateTime Date
		{
			// The picker's date is turned to local time before the time is cut off, so the day
			// returned is the day the user sees.
			get { return ((DateTime)m_aDatePicker.DateValue).ToLocalTime().Date; }
			// Marking the day as Local makes the conversion to NSDate treat it as local midnight,
			// which the getter turns back into the same day.
			set { m_aDatePicker.DateValue = (NSDate)DateTime.SpecifyKind(value.Date, DateTimeKind.Local); }
		}

		/// <summary>
		/// A date picker always holds some date, so this component is never empty.
		/// </summary>
		public override bool IsEmpty => false;

		public override NSView GetControl() => m_aDatePicker;
	}

	/// <summary>
	/// The name of a file to save; SaveFile asks for the place in a save panel.
	/// </summary>
	public class FormFileSaveComponent : FormTextComponent
	{
		public FormFileSaveComponent(FormPanelImpl aPanel) : base(aPanel)
		{
		}

		/// <summary>The extension added to a name typed without one, with its dot.</summary>
		public string DefaultFileNameExtension { get; set; }

		/// <summary>
		/// Asks for the path, suggesting the text as the name; fnSave writes the file, and when it
		/// succeeds fnDone runs.
		/// </summary>
		public void SaveFile(Func<string, bool> fnSave, Action fnDone)
		{
			NSSavePanel aPanel = NSSavePanel.SavePanel;
			// With DefaultFileNameExtension ".csv", a text of "report" is suggested as
			// "report.csv". A null text suggests just the extension.
			aPanel.NameFieldStringValue = _WithExtension(Text ?? string.Empty);
			if (aPanel.RunModal() == (nint)NSModalResponse.OK)
			{
				// The chosen path gets the same treatment, so a name without an extension still
				// gets the default one.
				string sPath = _WithExtension(aPanel.Url.Path);
				// fnDone runs only when fnSave returns true. A cancelled panel calls neither
				// callback.
				if (fnSave(sPath))
				{
					fnDone?.Invoke();
				}
			}
		}

		private string _WithExtension(string sName)
		{
			// Path.GetExtension gives an empty string when the name has no extension, so "a.txt"
			// stays as it is while "a" gets the extension. An empty or null
			// DefaultFileNameExtension changes nothing.
			if (!string.IsNullOrEmpty(DefaultFileNameExtension) && Path.GetExtension(sName) == string.Empty)
			{
				return sName + DefaultFileNameExtension;
			}
			return sName;
		}
	}
}
