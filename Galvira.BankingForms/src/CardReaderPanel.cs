/*
 * Lists the smart-card readers visible to a user-scope card context in a read-only multiline
 * field. OnFormCreate builds the field. OnFormFillIn gets a manager from _GetCardResourceManager,
 * lists the readers, then releases and disposes the manager. It then writes either one reader name
 * per line or a localized message.
 */
using System;
using System.Collections.Generic;

using AppKit;

using Foundation;

using Galvira.FinModel;
using Galvira.Forms;
using Galvira.SmartCard;

namespace Galvira.BankingForms
{
	public class CardReaderPanel : FormPanelImpl
	{
		private FormTextComponent m_aText;

		protected override void OnFormCreate()
		{
			FormTitle = Txt.Get("CardReaderPanel_FormTitle");

			AddSmallText(Txt.Get("CardReaderPanel_BodyText"));
			m_aText = AddMultilineTextComponent(Txt.Get("CardReaderPanel_Label"));
			m_aText.MinMultipleLines = 8;
			// Disabled so the list can be read but not edited.
			m_aText.Enabled = false;
		}

		protected override void OnFormFillIn(object aObject)
		{
			SCardResourceManager scardResourceManager = _GetCardResourceManager();
			if(scardResourceManager == null)
			{
				m_aText.Text = Txt.Get("CardReaderPanel_NoCardResourceManager");
				return;
			}

			List<string> vReaderNames = new List<string>();
			int nReaderCount= 0;
			try
			{
				nReaderCount = scardResourceManager.ListReaders(vReaderNames);
			}
			catch(Exception )
			{
			}

			// The context is released and the manager disposed before the result is checked, so
			// nothing after this point touches the manager.
			scardResourceManager.ReleaseContext();
			scardResourceManager.Dispose();
			scardResourceManager = null;

			// A zero result from ListReaders, or an exception that leaves nReaderCount at 0, is reported
			// as "no card readers" even if names were collected.
			if(nReaderCount== 0 )
			{
				m_aText.Text = Txt.Get("CardReaderPanel_NoCardReaders");
				return;
			}


			// Each reader name goes on its own line; for example, two readers give two lines.
			m_aText.Text = string.Join(Environment.NewLine, vReaderNames);
		}

		/// <summary>
		/// Returns a manager with an established user-scope context, or null. When establishing the
		/// context returns false or throws, the instance is disposed before null is returned, so
		/// callers dispose only a live manager.
		/// </summary>
		private SCardResourceManager _GetCardResourceManager()
		{
			SCardResourceManager smc = new SCardResourceManager();
			try
			{
				if(! smc.EstablishContext(SCardContextScope.User) )
				{
					smc.Dispose();
					smc = null;
				}
			}
			catch( Exception )
			{
				smc.Dispose();
				smc = null;
			}


			return smc;
		}
	}
}
