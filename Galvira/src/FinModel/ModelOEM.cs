using System;

namespace Galvira.FinModel
{
	/// <summary>The OEM edition the program runs as, read once from GALVIRA_OEM (default GALVIRA).</summary>
	public static class ModelOEM
	{
		private static readonly string g_sOEMName = _ReadOEMName();

		/// <summary>The OEM name in upper case, e.g. "GALVIRA".</summary>
		public static string OEMName
		{
			get { return g_sOEMName; }
		}

		/// <summary>The OEM's own extension object, set at start-up; null for the plain edition.</summary>
		public static object OEMProxy { get; set; }

		public static bool SupportsAccountingService => OEMName == "GALVIRA";

		/// <summary>Party views show no avatar images.</summary>
		public static bool NoAvatar { get; set; }

		private static string _ReadOEMName()
		{
			string sName = Environment.GetEnvironmentVariable("GALVIRA_OEM");
			return string.IsNullOrWhiteSpace(sName) ? "GALVIRA" : sName.Trim().ToUpperInvariant();
		}
	}
}
