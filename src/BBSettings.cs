using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace BulkBackup
{
	/// <summary>
	/// Each property goes through the indexer under its own name, and the key must match the
	/// property name. User-scoped values persist only when Save is called, which CloseMainWindow
	/// does.
	/// </summary>
	public class BBSettings : ApplicationSettingsBase
	{
			/// <summary>
		///	The last loaded project
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("")]
		public string sProjectFile
		{
			get { return((string)this["sProjectFile"]); }
			set { this["sProjectFile"] = value; }
		}

		/// <summary>
		///	Name of server, that was last specified
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("")]
		public string sServer
		{
			get { return((string)this["sServer"]); }
			set { this["sServer"] = value; }
		}
		/// <summary>
		///	Login
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("")]
		public string sUser
		{
			get { return((string)this["sUser"]); }
			set { this["sUser"] = value; }
		}
		/// <summary>
		///	Password, kept encrypted for the current Windows user
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("")]
		public string sPassword
		{
			// The setter stores the encrypted form, and reading decrypts it again.
			get { return(Unprotect((string)this["sPassword"])); }
			set { this["sPassword"] = Protect(value); }
		}
		[UserScopedSetting()]
        [DefaultSettingValue("false")]
		public bool IsExpress
		{
			get { return((bool)this["IsExpress"]); }
			set { this["IsExpress"] = value; }
		}
		/// <summary>
		///	Use Windows NT authentication
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("false")]
		public bool IsTrusted
		{
			get { return((bool)this["IsTrusted"]); }
			set { this["IsTrusted"] = value; }
		}
		/// <summary>
		///	Main window top position on the screen
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("-1")]
		public double mwTop
		{
			// The default of -1 means no saved position. MainWindow then places the window by
			// fractions of the screen.
			get { return((double)this["mwTop"]); }
			set { this["mwTop"] = value; }
		}
		/// <summary>
		///	Main window left position on the screen
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("-1")]
		public double mwLeft
		{
			get { return((double)this["mwLeft"]); }
			set { this["mwLeft"] = value; }
		}
		/// <summary>
		///	Main window width
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("800")]
		public double mwWidth
		{
			get { return((double)this["mwWidth"]); }
			set { this["mwWidth"] = value; }
		}
		/// <summary>
		///	Main window height
		/// </summary>
		[UserScopedSetting()]
        [DefaultSettingValue("600")]
		public double mwHeight
		{
			get { return((double)this["mwHeight"]); }
			set { this["mwHeight"] = value; }
		}

		/// <summary>
		///	Encrypt a password for the current Windows user, to be stored
		/// </summary>
		public static string Protect(string plain)
		{
			// DataProtectionScope.CurrentUser means only the same Windows user on the same machine
			// can decrypt. Base64 makes the bytes fit in an XML or settings string.
			return(Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)));
		}
		/// <summary>
		///	Decrypt a stored password; one stored before encryption is taken as it is
		/// </summary>
		public static string Unprotect(string stored)
		{
			try
			{
				// Plain text that is not Base64 raises FormatException. Base64 that is not
				// protected data, or that belongs to another user, raises CryptographicException.
				// In both cases the stored string is used as the password.
				return(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser)));
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException)
			{
				return(stored);
			}
		}
    }
}
