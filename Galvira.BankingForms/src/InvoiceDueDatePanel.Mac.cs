/*
 * Lets the user set one due date for a group of invoices. The form shows a header, an info text
 * and a date picker. The picker is filled from the first invoice passed in, and on read-out the
 * picked date is written to every invoice.
 */
using System;
using System.Collections;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms;

public class InvoiceDueDatePanel : BankingPanelImpl
{
    private FormDateComponent m_aDateComp;

    public InvoiceDueDatePanel(Model aModel)
        : base(aModel)
    {
        FormTitle = Txt.Get("InvoiceDueDatePanel_FormTitle");
    }

    protected override void OnFormCreate()
    {
        AddHeader(Txt.Get("InvoiceDueDatePanel_Header"));

        AddSmallText(Txt.Get("InvoiceDueDatePanel_Info"));

        m_aDateComp = AddDatePickerComponent(null);
    }

    protected override void OnFormFillIn(object aObject)
    {
        var aInvoices = (IEnumerable)aObject;

        // An empty sequence leaves DateTime.MinValue in the picker; otherwise only the first
        // invoice's due date is used.
        DateTime tDate = DateTime.MinValue;
        foreach (Invoice aInvoice in aInvoices)
        {
            tDate = aInvoice.DueDate;
            break;
        }

        m_aDateComp.Date = tDate;
    }

    protected override void OnFormReadOut(object aObject)
    {
        var aInvoices = (IEnumerable)aObject;

        DateTime tDate = m_aDateComp.Date;

        // All the due-date writes happen inside one BeginUpdate/EndUpdate pair on the model's
        // invoice collection.
        Model.Invoices.BeginUpdate();
        foreach (Invoice aInvoice in aInvoices)
        {
            aInvoice.DueDate = tDate;
        }
        Model.Invoices.EndUpdate();
    }
}//class
