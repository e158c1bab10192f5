/*
 * Shows a form panel in its own window, either as a sheet over the parent window or as a free
 * window. In the modal modes it blocks in RunModalForWindow until the shared close action stops
 * the modal loop. Each form window gets a FormHost of its own, so forms opened from within it
 * attach to it. Alerts and info messages go through MsgBox and then call their callback.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

namespace Galvira.Forms
{
	/// <summary>
	/// Shows forms and alerts for a part of the program.
	/// </summary>
	public interface IFormHost
	{
		/// <summary>Shows the form; in the modal modes it returns once the form is closed, true when submitted.</summary>
		bool ShowForm(FormPanelImpl aPanel, object aObject, FormMode nMode);

		void ShowAlert(string sTitle, string sText, Action fnDone);

		void ShowInfo(string sTitle, string sText, Action fnDone);
	}

	/// <summary>
	/// Shows forms in windows, over aParentWindow as sheets where one is given, with Cancel and
	/// the form's submit button below the form.
	/// </summary>
	public class FormHost : IFormHost
	{
		private const float c_nBARHEIGHT = 52;

		private readonly NSWindow m_aParentWindow;

		public FormHost(NSWindow aParentWindow)
		{
			m_aParentWindow = aParentWindow;
		}

		public bool ShowForm(FormPanelImpl aPanel, object aObject, FormMode nMode)
		{
			NSWindow aWindow = new NSWindow(new CGRect(0, 0, 480, 200), NSWindowStyle.Titled | NSWindowStyle.Closable, NSBackingStore.Buffered, false);
			// The panel gets a host built on its new window. FormShow runs before the title and
			// the view's frame are read below, so the panel can set both first.
			aPanel.FormShow(new FormHost(aWindow), aObject, nMode);
			aWindow.Title = aPanel.FormTitle ?? string.Empty;

			// Only Sheet and Read modes attach as a sheet, and only when there is a parent. Sheet,
			// Dialog and Invoke block the caller. So Read with a parent is a sheet that returns
			// false at once, and Sheet without a parent is a modal free window.
			bool fSheet = m_aParentWindow != null && (nMode == FormMode.Sheet || nMode == FormMode.Read);
			bool fModal = nMode == FormMode.Sheet || nMode == FormMode.Dialog || nMode == FormMode.Invoke;
			bool fSubmitted = false;
			// One close action serves Submit, Cancel and Close. It removes the window, stops the
			// modal loop when one runs, and tells the panel whether the form was submitted.
			Action fnClose = () =>
			{
				if (fSheet)
				{
					NSApplication.SharedApplication.EndSheet(aWindow);
					aWindow.OrderOut(null);
				}
				else
				{
					aWindow.Close();
				}
				if (fModal)
				{
					NSApplication.SharedApplication.StopModal();
				}
				aPanel.FormClosed(fSubmitted);
			};

			NSView aContent = new FormPanelView(new CGRect(0, 0, aPanel.View.Frame.Width, aPanel.View.Frame.Height + c_nBARHEIGHT));
			aContent.AddSubview(aPanel.View);
			NSButton aSubmit = ElementFactory.CreateTextButton(aPanel.FormSubmitButtonText);
			aSubmit.KeyEquivalent = "\r";
			// FormSubmit receives the close step as a callback, so the panel decides whether and
			// when the form closes.
			aSubmit.Activated += (sender, e) => aPanel.FormSubmit(() =>
			{
				fSubmitted = true;
				fnClose();
			});
			NSButton aCancel = ElementFactory.CreateTextButton(Banking4.Txt.Get(nMode == FormMode.Read ? "Close" : "Cancel"));
			// Return triggers Submit and Escape triggers Cancel.
			aCancel.KeyEquivalent = "\u001b";
			aCancel.Activated += (sender, e) => fnClose();
			// The buttons sit at the panel's height plus 10, inside the c_nBARHEIGHT bar added to
			// the content. A 300-high panel gives 352 of content with the buttons at 310. Submit
			// is 20 from the right edge, and Cancel 12 to its left.
			NFloat nBarY = aPanel.View.Frame.Height + 10;
			aSubmit.SetFrameOrigin(new CGPoint(aContent.Frame.Width - 20 - aSubmit.Frame.Width, nBarY));
			aCancel.SetFrameOrigin(new CGPoint(aSubmit.Frame.X - 12 - aCancel.Frame.Width, nBarY));
			aContent.AddSubview(aCancel);
			// In Read mode, the submit button is shown only when the panel asks for it, and Cancel
			// is labelled Close.
			if (nMode != FormMode.Read || aPanel.FormSubmitsWhenRead)
			{
				aContent.AddSubview(aSubmit);
				aPanel.SubmitButton = aSubmit;
			}
			aWindow.ContentView = aContent;
			aWindow.SetContentSize(aContent.Frame.Size);

			if (fSheet)
			{
				NSApplication.SharedApplication.BeginSheet(aWindow, m_aParentWindow, () => { });
			}
			else
			{
				aWindow.MakeKeyAndOrderFront(null);
			}
			if (fModal)
			{
				NSApplication.SharedApplication.RunModalForWindow(aWindow);
			}
			// In the modal modes this line runs after the window has closed, so fSubmitted is
			// final. In the other modes it is still false here.
			return fSubmitted;
		}

		public void ShowAlert(string sTitle, string sText, Action fnDone)
		{
			_Alert(sTitle, sText, NSAlertStyle.Warning, fnDone);
		}

		public void ShowInfo(string sTitle, string sText, Action fnDone)
		{
			_Alert(sTitle, sText, NSAlertStyle.Informational, fnDone);
		}

		private static void _Alert(string sTitle, string sText, NSAlertStyle nStyle, Action fnDone)
		{
			MsgBox.Show(sTitle, sText, nStyle);
			fnDone?.Invoke();
		}
	}
}
