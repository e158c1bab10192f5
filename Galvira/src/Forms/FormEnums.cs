namespace Galvira.Forms
{
	/// <summary>
	/// How a form is shown: in its own window, as a modal dialog, as a sheet over the host's
	/// window, invoked for a choice (modal), or read-only.
	/// </summary>
	public enum FormMode
	{
		Normal,
		Dialog,
		Sheet,
		Invoke,
		Read,
	}

	/// <summary>
	/// The button beside a component's control.
	/// </summary>
	public enum FormAccessory
	{
		None,
		Edit,
		Choose,
	}

	public enum FormTextInputMode
	{
		PlainText,
	}
}
