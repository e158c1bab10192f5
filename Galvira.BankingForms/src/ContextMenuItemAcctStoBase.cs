/*
 * Base context menu item that lets subclasses check whether every selected AcctSto item shares one
 * AcctStoState.
 */
using Galvira.FinModel;
using Galvira.BankingForms;

namespace Galvira.BankingForms
{
   public class ContextMenuItemAcctStoBase : ContextMenuItem
   {
      public ContextMenuItemAcctStoBase(string sMenuItem, Galvira.Forms.IFormHost aOwnerFormHost)
         : base(sMenuItem, aOwnerFormHost)
      {
      }


      protected bool AreAllSameState(ModelObjectList vSelectedItems, AcctStoState nStoState)
      {
         // A null or empty selection counts as not matching and yields false.
         if (vSelectedItems == null || vSelectedItems.Count == 0)
            return false;
         else
         {
            foreach (AcctSto aAcctSto in vSelectedItems)
            {
               // Only the low 16 bits of State are compared, so a State of 0x00010002 matches
               // state 2.
               if (((int)aAcctSto.State & 0xFFFF) != (int)nStoState)
               {
                  return false;
               }
            }

            return true;
         }
      }
   }
}
