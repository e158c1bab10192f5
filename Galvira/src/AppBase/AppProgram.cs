using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Galvira.MacBackingShared;

namespace Galvira.AppBase
{
	/// <summary>
	/// A part of the program that closes the wallet after a while without activity: KeepAlive marks
	/// activity, StopTimeOut holds the timeout off (e.g. while an online script runs), TryKeepAlive
	/// counts a user's key or mouse event as activity.
	/// </summary>
	public interface ITryKeepAlive
	{
		/// <summary>Activity now; fRestart also ends a StopTimeOut.</summary>
		void KeepAlive(bool fRestart);

		void StopTimeOut(bool fStop);

		void TryKeepAlive(AppKit.NSEvent aEvent);
	}

	public abstract partial class App
	{
		#region Data

		private AppManifest m_aManifest;
		private AppLogging m_aLogging;
		private AppLicense m_aLicense;

		#endregion

		#region Properties

		public AppManifest Manifest => m_aManifest ??= ReadManifest();

		public AppLogging Logging => m_aLogging ??= new AppLogging(Path.Combine(GetAppDataFolder(), ProductName + ".log"));

		/// <summary>The licence features the manifest names, with the keys stored in the settings.</summary>
		public AppLicense License => m_aLicense ??= new AppLicense(new AppLicensePolicy(Manifest.LicenseFeatures.Select(t => new AppLicenseFeature(t.sCode, t.sSKU, m_aSettings)).ToArray()));

		/// <summary>Runs in the system's app sandbox (an App Store build).</summary>
		public abstract bool AppSandboxed { get; }

		#endregion

		#region Platform

		protected abstract AppManifest ReadManifest();

		#endregion
	}

	/// <summary>What the program's bundle says of it.</summary>
	public sealed class AppManifest
	{
		public AppManifest(string sAppProductID, (string sCode, string sSKU)[] vLicenseFeatures)
		{
			AppProductID = sAppProductID;
			LicenseFeatures = vLicenseFeatures;
		}

		/// <summary>The bundle identifier, e.g. "com.galvira.Banking4".</summary>
		public string AppProductID { get; }

		public (string sCode, string sSKU)[] LicenseFeatures { get; }
	}

	/// <summary>Writes lines to the program's log file and to standard error.</summary>
	public sealed class AppLogging
	{
		private readonly string m_sFile;

		public AppLogging(string sFile)
		{
			m_sFile = sFile;
		}

		public void Message(string sText)
		{
			Console.Error.WriteLine(sText);
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(m_sFile));
				File.AppendAllText(m_sFile, DateTime.Now.ToString("s") + " " + sText + Environment.NewLine);
			}
			catch (IOException)
			{
				// The line went to standard error at least.
			}
		}

		public void Exception(Exception aEx, string sWhere)
		{
			Message(sWhere + ": " + aEx);
		}
	}

	public sealed class AppLicense
	{
		public AppLicense(AppLicensePolicy aPolicy)
		{
			Policy = aPolicy;
		}

		public AppLicensePolicy Policy { get; }
	}

	public sealed class AppLicensePolicy
	{
		private readonly AppLicenseFeature[] m_vFeatures;

		public AppLicensePolicy(AppLicenseFeature[] vFeatures)
		{
			m_vFeatures = vFeatures;
		}

		/// <summary>The feature of that code (and SKU, unless null); null when the program has none.</summary>
		public AppLicenseFeature FindFeature(string sCode, string sSKU)
		{
			return m_vFeatures.FirstOrDefault(aFeature => aFeature.Code == sCode && (sSKU == null || aFeature.SKU == sSKU));
		}
	}

	/// <summary>
	/// A licensed feature: its owner and key, kept in the settings. A key is the feature's flags and an
	/// HMAC-SHA256 of code, SKU, owner and flags under the secret of this machine's group container,
	/// so only keys made by GenerateLicense here are valid.
	/// </summary>
	public sealed class AppLicenseFeature
	{
		private const string c_sSECRET = "LicenseSecret";

		private readonly AppSettings m_aSettings;
		private string m_sLicenseOwner;
		private string m_sLicenseKey;

		public AppLicenseFeature(string sCode, string sSKU, AppSettings aSettings)
		{
			Code = sCode;
			SKU = sSKU;
			m_aSettings = aSettings;
			m_sLicenseOwner = aSettings.GetValue(_Setting("Owner"));
			m_sLicenseKey = aSettings.GetValue(_Setting("Key"));
		}

		public string Code { get; }

		public string SKU { get; }

		public string LicenseOwner
		{
			get { return m_sLicenseOwner; }
			set { m_aSettings.SetValue(_Setting("Owner"), m_sLicenseOwner = value); }
		}

		public string LicenseKey
		{
			get { return m_sLicenseKey; }
			set { m_aSettings.SetValue(_Setting("Key"), m_sLicenseKey = value); }
		}

		/// <summary>The stored key is one GenerateLicense made for the stored owner.</summary>
		public bool IsLicensed => IsValidKey(m_sLicenseOwner, m_sLicenseKey);

		/// <summary>Makes the key of sOwner with the flags; fSave keeps it in the settings, else for this run.</summary>
		public void GenerateLicense(string sOwner, bool fSave, byte[] vbFlags)
		{
			string sKey = _MakeKey(sOwner, vbFlags);
			if (fSave)
			{
				LicenseOwner = sOwner;
				LicenseKey = sKey;
			}
			else
			{
				m_sLicenseOwner = sOwner;
				m_sLicenseKey = sKey;
			}
		}

		public bool IsValidKey(string sOwner, string sKey)
		{
			sKey = sKey?.Trim();
			int nDash = sKey?.IndexOf('-') ?? -1;
			if (string.IsNullOrEmpty(sOwner) || nDash <= 0)
			{
				return false;
			}
			byte[] vbFlags;
			try
			{
				vbFlags = Convert.FromHexString(sKey.Substring(0, nDash));
			}
			catch (FormatException)
			{
				return false;
			}
			return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(_MakeKey(sOwner, vbFlags)), Encoding.ASCII.GetBytes(sKey.ToUpperInvariant()));
		}

		private string _MakeKey(string sOwner, byte[] vbFlags)
		{
			string sSecret = MacGroupContainer.GetSharedContainerSetting(c_sSECRET);
			if (sSecret == null)
			{
				MacGroupContainer.SetSharedContainerSetting(c_sSECRET, sSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
			}
			string sFlags = Convert.ToHexString(vbFlags);
			byte[] vbMac = HMACSHA256.HashData(Convert.FromBase64String(sSecret), Encoding.UTF8.GetBytes(Code + "|" + SKU + "|" + sOwner + "|" + sFlags));
			return sFlags + "-" + string.Join("-", Enumerable.Range(0, 4).Select(n => Convert.ToHexString(vbMac, 4 * n, 4)));
		}

		private string _Setting(string sPart) => "License." + Code + "." + SKU + "." + sPart;
	}
}
