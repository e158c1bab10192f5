namespace Galvira.FinModel
{
	/// <summary>
	/// The status of a docket line: its icon, or the start or end of a group of lines.
	/// </summary>
	public enum OnlineDocketIcon
	{
		None,
		Info,
		Success,
		Warning,
		Error,
		GroupStart,
		GroupEnd,
	}
}
