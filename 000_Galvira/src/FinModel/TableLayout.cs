using System;

namespace Galvira.FinModel
{
	/// <summary>
	/// One column of a table of model objects.
	/// </summary>
	public class TableColumn
	{
	}
}
