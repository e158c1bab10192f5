using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	[Flags]
	public enum PayeeComponentOptions
	{
		AllowCreatePayee = 1,
	}

	/// <summary>The entries of a payee list besides the payees: create a payee, or paste one.</summary>
	public enum PayeeTool
	{
		None,
		NewPayee,
		NewPastePayee,
	}

	public class PayeeEventArgs : EventArgs
	{
		public PayeeEventArgs(Payee aPayee)
		{
			Payee = aPayee;
		}

		public Payee Payee { get; }
	}

	public static class PayeeTypeConverter
	{
		public static string GetDescription(PayeeTypes nType) => Txt.Get("PayeeTypes_" + nType);
	}

	/// <summary>
	/// An entry of a payee list: a payee, or a tool entry with texts and an image of its own.
	/// </summary>
	public class PayeeWrapper
	{
		public PayeeWrapper(PayeeTool nPayeeTool) : this(null, nPayeeTool)
		{
		}

		public PayeeWrapper(Payee aPayee, PayeeTool nPayeeTool)
		{
			Payee = aPayee;
			PayeeTool = nPayeeTool;
		}

		public Payee Payee { get; }

		public PayeeTool PayeeTool { get; }

		public string OverridePrimaryText { get; set; }

		public string OverrideSecondaryText { get; set; }

		public NSImage OverrideImage { get; set; }

		public PayeeTypes PayeeType => Payee?.PayeeType ?? PayeeTypes.Other;

		public string ListPrimaryText => OverridePrimaryText ?? Payee?.Name;

		/// <summary>The payee's IBAN, else the kind of payee.</summary>
		public string ListSecondaryText => OverrideSecondaryText ?? Payee?.Iban ?? PayeeTypeConverter.GetDescription(PayeeType);

		/// <summary>The card of a payment service; persons and firms have no picture, so their initials show.</summary>
		public NSImage LoadAvatarImage() => PayeeType == PayeeTypes.DigitalPayment ? FormIconsSourceCollection.Singleton.GetImage("PayeeDigitalPayment") : null;
	}

	/// <summary>
	/// The payee of a payment, typed with suggestions from the payees (the model's unless set)
	/// whose name holds the text, or picked from a list; a new payee may be created or pasted.
	/// </summary>
	public abstract class PayeeComponent : FormComponent
	{
		private Payee[] m_vPayees;
		private Payee m_aSelectedPayee;

		protected PayeeComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}

		public PayeeComponentOptions Options { get; set; }

		/// <summary>The kind of payee created.</summary>
		public PayeeTypes PayeeType { get; set; }

		public Payee[] Payees
		{
			get { return m_vPayees ?? _Model?.Payees.ToArray(); }
			set { m_vPayees = value; }
		}

		/// <summary>The payees whose name holds the text (case ignored), those it begins first.</summary>
		public Payee[] FilteredPayees => PartyText.Filter(Payees, aPayee => aPayee.Name, Text);

		/// <summary>The payee picked; null while the text names none.</summary>
		public Payee SelectedPayee => m_aSelectedPayee;

		private Model _Model => (Form as BankingPanel)?.Model;

		public abstract void SelectPayee(Payee aPayee);

		/// <summary>A payee picked is the component's (a pasted one joins the model) and its name the text.</summary>
		protected virtual void OnPayeeSelected(PayeeEventArgs e)
		{
			e.Payee.Model.Payees.Add(e.Payee);
			m_aSelectedPayee = e.Payee;
			Text = e.Payee.Name;
		}

		/// <summary>Takes what the user typed as the text (see PartyText.Clean); a payee picked before is let go unless the text still names it.</summary>
		protected string TextInput(string sInput, ref int nCursor)
		{
			string sText = PartyText.Clean(sInput);
			if (m_aSelectedPayee != null && m_aSelectedPayee.Name != sText)
			{
				m_aSelectedPayee = null;
			}
			Text = sText;
			return sText;
		}

		/// <summary>When the user leaves the field, the payee named as typed (case ignored) is picked.</summary>
		protected void LooseFocus()
		{
			Payee aPayee = m_aSelectedPayee == null ? Payees?.FirstOrDefault(aItem => string.Equals(aItem.Name, Text, StringComparison.OrdinalIgnoreCase)) : null;
			if (aPayee != null)
			{
				SelectPayee(aPayee);
			}
		}

		/// <summary>Asks for the new payee in a sheet over the form, starting with the text typed.</summary>
		protected void NewPayee()
		{
			if (_Model != null)
			{
				Form.ShowForm(new NewPayeePanel(this, _Model), Text, FormMode.Sheet);
			}
		}

		/// <summary>A payee from the pasteboard's text: a line with a valid IBAN and the first other line as the name; else null.</summary>
		protected Payee GetClipboardPayee()
		{
			string sText = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString) ?? string.Empty;
			string[] vsLines = sText.Split('\n').Select(sLine => sLine.Trim()).Where(sLine => sLine.Length > 0).ToArray();
			string sIban = vsLines.FirstOrDefault(sLine => IbanHelperObject.GetError(sLine) == null);
			string sName = vsLines.FirstOrDefault(sLine => sLine != sIban);
			if (sIban == null || sName == null || _Model == null)
			{
				return null;
			}
			return new Payee(_Model) { Name = sName, Iban = IbanHelperObject.Normalize(sIban), PayeeType = PayeeType };
		}

		/// <summary>Names a new payee of the component's kind; submitted, the payee joins the model and is picked.</summary>
		private sealed class NewPayeePanel : BankingPanel
		{
			private readonly PayeeComponent m_aComponent;
			private FormTextComponent m_aName;
			private IbanComponentImpl m_aIban;

			public NewPayeePanel(PayeeComponent aComponent, Model aModel) : base(aModel)
			{
				m_aComponent = aComponent;
			}

			protected override void OnFormCreate()
			{
				FormTitle = Txt.Format("PayeeComponent_NewPayeeTitle", PayeeTypeConverter.GetDescription(m_aComponent.PayeeType));
				m_aName = AddTextComponent(Txt.Get("PayeeComponent_NameLabel"), FormTextInputMode.PlainText, FormAccessory.None);
				m_aName.Mandatory = true;
				m_aIban = new IbanComponentImpl(this) { Label = Txt.Get("PayeeComponent_IbanLabel") };
			}

			protected override void OnFormFillIn(object aObject)
			{
				m_aName.Text = (string)aObject;
			}

			protected override void OnFormReadOut(object aObject)
			{
				string sIban = IbanHelperObject.Normalize(m_aIban.Text);
				m_aComponent.SelectPayee(new Payee(Model) { Name = m_aName.Text.Trim(), Iban = sIban.Length > 0 ? sIban : null, PayeeType = m_aComponent.PayeeType });
			}
		}
	}

	/// <summary>
	/// The text of a payee or payer field and the names it matches.
	/// </summary>
	internal static class PartyText
	{
		/// <summary>Line breaks and tabs (of pasted text) become spaces.</summary>
		public static string Clean(string sInput)
		{
			return (sInput ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
		}

		/// <summary>The items whose name holds sText (case ignored), in order, those it begins first.</summary>
		public static T[] Filter<T>(T[] vItems, Func<T, string> fnName, string sText)
		{
			sText ??= string.Empty;
			return (vItems ?? new T[0]).Where(aItem => (fnName(aItem) ?? string.Empty).Contains(sText, StringComparison.OrdinalIgnoreCase))
				.OrderBy(aItem => !(fnName(aItem) ?? string.Empty).StartsWith(sText, StringComparison.OrdinalIgnoreCase)).ToArray();
		}

		/// <summary>The view of a picker: 350 by 350 points that scroll the table.</summary>
		public static NSView ListView(NSTableView aTable)
		{
			NSView aView = new NSView(new CGRect(0, 0, 350, 350));
			Mac.ScrollView aScroller = new Mac.ScrollView();
			aScroller.Frame = aView.Bounds;
			aScroller.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			aScroller.HasVerticalScroller = true;
			aScroller.DocumentView = aTable;
			aTable.Frame = new CGRect(0, 0, aView.Frame.Width, 0);
			aTable.SizeLastColumnToFit();
			aTable.ReloadData();
			aView.AddSubview(aScroller);
			return aView;
		}
	}

	/// <summary>
	/// The list of all payees in a window beside the form, to pick one from.
	/// </summary>
	public class PayeePickerController : NSViewController
	{
		public event EventHandler<PayeeWrapper> Selected;

		public PayeePickerController(PayeeWrapper[] vPayees)
		{
			Title = Txt.Get("PayeePickerController_Title");
			PayeeAutoCompletePopover.PayeeTable aTable = new PayeeAutoCompletePopover.PayeeTable(vPayees);
			aTable.UserSelected += (sender, e) => Selected?.Invoke(this, aTable.GetSelectedPayee());
			View = PartyText.ListView(aTable);
		}
	}
}
