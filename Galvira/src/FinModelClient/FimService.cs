namespace Galvira.FinModelClient
{
	/// <summary>
	/// The online service of the wallet (FIM): installed once at start by the default edition;
	/// partner editions bring their own through their OEM proxy.
	/// </summary>
	public class FimService
	{
		public static FimService Singleton { get; private set; }

		/// <summary>Installs the service unless one is installed; fReinstall replaces an installed one.</summary>
		public static void Install(bool fReinstall)
		{
			if (Singleton == null || fReinstall)
			{
				Singleton = new FimService();
			}
		}
	}

	/// <summary>The accounting service, for editions whose OEM supports it.</summary>
	public class FimAccountingService
	{
		public static FimAccountingService Singleton { get; private set; }

		public static void Install()
		{
			Singleton ??= new FimAccountingService();
		}
	}

	/// <summary>The HTTP connection to bank servers.</summary>
	public static class FinCommServiceHttp
	{
		/// <summary>Set by "-IgnoreSSLErrors": certificates of bank servers are not checked (test servers only).</summary>
		public static bool IgnoreSSLErrors { get; set; }
	}
}
