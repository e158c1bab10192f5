/*
 * Plays the macOS system sound chosen for an online docket sound: Glass for Success, Funk for
 * Warning and Basso for every other value. When no system sound has the chosen name, nothing
 * plays.
 */
using AppKit;
using Galvira.FinModel;

namespace Galvira.BankingForms
{
	/// <summary>The system sounds the online docket plays.</summary>
	public static class BankingSounds
	{
		public static void PlaySound(OnlineDocketSound nSound)
		{
			string sName;
			switch (nSound)
			{
				case OnlineDocketSound.Success:
					sName = "Glass";
					break;
				case OnlineDocketSound.Warning:
					sName = "Funk";
					break;
				default:
					sName = "Basso";
					break;
			}
			NSSound.FromName(sName)?.Play();
		}
	}
}
