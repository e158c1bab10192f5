using System;

namespace Galvira.FinModel
{
	/// <summary>The flag a user puts on an entry of an account statement.</summary>
	public enum AcctStmtEntryFlag
	{
		None,
	}
}
