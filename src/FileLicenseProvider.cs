using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class
	FileLicenseProvider : LicenseProvider
{
	public						FileLicenseProvider (
											ILoggerFactory
												loggerFactory)
	{
		logger =
			loggerFactory
				.CreateLogger (
					StringTable.vuj (29452));
	}

	/// <summary>
	/// Sets the properties for the
	/// <see cref="FileLicenseProvider"/> class.
	/// </summary>
	public static void		InitializeRecord (string											productName)
	{
		// Replaces the static record that every instance shares, so loading settings for one
		// product changes them for all callers until the next load.
		var
			properties =
				new EncryptedSettings ();

		properties.LoadFromXml (
			productName);

		currentRecord =
			properties;
	}

	/// <summary>
	/// Gets the static properties used for the
	/// <see cref="FileLicenseProvider"/> class.
	/// </summary>
	public static EncryptedSettings CurrentRecord
	{
		get
		{
			return
				currentRecord;
		}
		set
		{
			currentRecord =
				value;
		}
	}

	/// <summary>
	/// Encrypts the specified string of data and returns the encrypted value.
	/// </summary>
	public virtual string EncryptData (
			EncryptedSettings						info,
			string					data,
			int					expireDays)
	{
		// The key is derived from Description and Level, so both must be set before any
		// encryption.
		if (info ==
			null)
			throw
				new ArgumentNullException (
					StringTable.vuj (29491));

		if (info.Description ==
			null)
			throw
				new InvalidOperationException (
					StringTable.vuj (29638));

		// A null payload is encrypted as an empty string instead of being rejected.
		if (data ==
			null)
			data =
				"";

		var
			keyarray =
				tsj (
					info.Description,
					info.Level);

		var
			uc =
				Encoding.UTF8.GetBytes (
					data);

		return
			tsm (
				info,
				keyarray,
				uc,
				expireDays);
	}

	public virtual string GetLicenseKey (string licenseKey)
	{
		string filename = null;

		// Runs the check in design-time mode and returns only what the helper writes to filename;
		// the parsed license itself is discarded.
		__n0c9f7be7687e1dd140a43c90 (
			licenseKey,
			LicenseUsageMode.Designtime,
			true,
			ref filename);

		return
			filename;
	}

	/// <summary>
	/// Saves the license key for the specified component.
	/// </summary>
	public virtual void SaveLicense (Type featurespec, LicenseInfo tempLicense)
	{
		if (tempLicense ==
			null)
			throw
				new ArgumentNullException (
					StringTable.vuj (29674));

		// BuildStorageKeyName reads featurespec.FullName, so a null type throws here.
		string
			filename =
				BuildStorageKeyName (
					LicenseManager.CurrentContext,
					featurespec);

		WriteLicenseFile (
			filename,
			tempLicense.LicenseKey);
	}

	/// <summary>
	/// Saves the license key for the specified component.
	/// </summary>
	public virtual LicenseInfo SaveLicense (
			Type				featurespec,
			string		licenseKey)
	{
		var
			licenseResult	=
				ParseLicense (
					licenseKey);

		// Only a key that parses is written; an unparsable key returns null and leaves storage
		// untouched.
		if (
			licenseResult !=
				null)
		{
			SaveLicense (
				featurespec,
				licenseResult);
		}

		return
			licenseResult;
	}

	/// <summary>
	/// Saves the license key to the specified file.
	/// </summary>
	public virtual void SaveLicense (string filename, LicenseInfo tempLicense)
	{
		if (tempLicense ==
			null)
			throw
				new ArgumentNullException (
					StringTable.vuj (29682));

		// A null type yields the base storage location, so filename is resolved relative to it.
		string
			pathToAppSettings =
				GetStorageKey (
					LicenseManager.CurrentContext,
					null);

		var
			fullPath =
				Path
					.Combine (
						pathToAppSettings,
						filename);

		WriteLicenseFile (
			fullPath,
			tempLicense.LicenseKey);
	}

	/// <summary>
	/// Saves the license key to the specified file.
	/// </summary>
	public virtual LicenseInfo SaveLicense (
			string		filename,
			string	licenseKey)
	{
		var
			licenseResult =
				ParseLicense (
					licenseKey);

		if (
			licenseResult !=
				null)
		{
			SaveLicense (
				filename,
				licenseResult);
		}

		return
			licenseResult;
	}

	/// <summary>
	/// Removes the stored license for the specified component.
	/// </summary>
	public virtual void RemoveLicense (Type featurespec)
	{
		var
			filename =
				BuildStorageKeyName (
					LicenseManager.CurrentContext,
					featurespec);

		LicenseStorage.tuj (
			filename);
	}

	/// <summary>
	/// Removes the stored license file.
	/// </summary>
	public virtual void RemoveLicenseFile (string filename)
	{
		var
			pathToAppSettings =
				GetStorageKey (
					LicenseManager.CurrentContext,
					null);

		var
			fullPath =
				Path
					.Combine (
						pathToAppSettings,
						filename);

		LicenseStorage.tuj (
			fullPath);
	}

	/// <summary>
	/// Checks a string to see if it is a valid license key.
	/// </summary>
	public LicenseInfo ParseLicense (string licenseKey)
	{
		string filename = null;

		return
			__n0c9f7be7687e1dd140a43c90 (
				licenseKey,
				LicenseManager.CurrentContext.UsageMode,
				false,
				ref filename);
	}

	public LicenseInfo ImportLicense (
			string		settingsFilename,
			string	licenseKey)
	{
		// The settings must be loaded before parsing, because key checking depends on the current
		// record.
		InitializeRecord (settingsFilename);

		return
			ParseLicense (licenseKey);
	}

	/// <summary>
	/// Reads the license stored in the specified file.
	/// </summary>
	public virtual LicenseInfo GetLicense (string filename)
	{
		var
			pathToAppSettings =
				GetStorageKey (
					LicenseManager.CurrentContext,
					null);

		var
			fullPath =
				Path
					.Combine (
						pathToAppSettings,
						filename);

		var
			licenseKey =
				ReadLicenseText (
					fullPath);

		return
			ParseLicense (
				licenseKey);
	}

	public LicenseInfo ImportLicenseFile (
			string		settingsFilename,
			string	licenseFile)
	{
		InitializeRecord (settingsFilename);

		return
			GetLicense (
				licenseFile);
	}

	/// <summary>
	/// Determines whether a valid <see cref="License"/> exists for the specified
	/// component type.
	/// </summary>
	public override License GetLicense (
			LicenseContext		context,
			Type				featurespec,
			object				instance,
			bool				allowExceptions)
	{
		LicenseInfo
			licenseResult =
				null;

		// Outside design time the key saved in the context is tried first. Any exception there is
		// swallowed so the stored-file fallback below still runs.
		if (
			context.UsageMode !=
				LicenseUsageMode.Designtime)
		{
			try
			{
				string
					filename	=
						context.GetSavedLicenseKey (
							featurespec,
							null
						);

				licenseResult	=
					__n0c9f7be7687e1dd140a43c90 (
						filename,
						context,
						featurespec);
			}
			catch
				(
					Exception		exception
				)
			{

			}
		}

		// The fallback reads the per-type file. An exception is raised only when this also fails
		// and allowExceptions is true.
		if (licenseResult ==
			null)
		{
			string
				filename =
					ReadLicenseText (
						BuildStorageKeyName (
							context,
							featurespec));

			licenseResult =
				__n0c9f7be7687e1dd140a43c90 (
					filename,
					context,
					featurespec);

			if (
				licenseResult ==
					null &&
				allowExceptions)
			{
				throw
					new LicenseException (
						featurespec,
						instance,
						StringTable.vuj (29690));
			}
		}

		return
			licenseResult;
	}

	/// <summary>
	/// Determines whether a valid <see cref="License"/> exists for the specified
	/// component type.
	/// </summary>
	[Obsolete ("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
	public virtual LicenseInfo GetLicense (
			LicenseContext		context,
			System.Reflection.Assembly		assemblyOwner,
			Type				featurespec)
	{
		// Without an assembly there is no saved key, so the method returns null instead of
		// throwing.
		if (
			assemblyOwner == null)
			return
				null;

		string
			licenseValue =
				LicenseStorage.tui (
					assemblyOwner,
					featurespec);

		return
			__n0c9f7be7687e1dd140a43c90 (
				licenseValue,
				context,
				featurespec);
	}

	#region encryption / decryption workers

	/// <summary>
	/// Actually performs the encryption of the specified data.
	/// </summary>
	protected internal virtual string EncryptToString (byte[] key, KeyEncoding info)
	{
		byte[]
			bytesOut;

		var
			algo	=
				DES.Create ();

		// Encryption and decryption use the same static key and IV. A round trip also needs the
		// same KeyEncoding on both sides.
		algo.Key =
			desKey;

		algo.IV =
			desIV;

		bytesOut =
			algo
				.CreateEncryptor ()
				.TransformFinalBlock (
					key,
					0,
					key.Length);

		return
			LicenseStorage.ttx (
				bytesOut,
				info);
	}

	/// <summary>
	/// Actually performs the decryption of the specified license key.
	/// </summary>
	protected internal virtual byte[] DecryptToBytes (
			string		licenseKey,
			KeyEncoding	info)
	{
		var
			data    =
				LicenseStorage.tty (licenseKey, info);

		var
			des	=
				DES.Create ();

		des.Key =
			desKey;

		des.IV =
			desIV;

		return
			des
				.CreateDecryptor ()
				.TransformFinalBlock (
					data,
					0,
					data.Length);
	}

	/// <summary>
	/// Making sure the key is long enough.
	/// </summary>
	static byte[] PadKey (byte[] keyarray)
	{
		byte[]
			uc;

		// Only a 7-byte key is copied into a zero-filled buffer; keys of any other length come
		// back as the same array.
		if (
			keyarray.Length ==
				7)
		{
			uc =
				new byte[LicenseStorage.tum (16)];

			Array.Copy (
				keyarray,
				0,
				uc,
				0,
				keyarray.Length);

			return
				uc;
		}

		return
			keyarray;
	}

	internal static void SealRecord (EncryptedSettings information)
	{
		var
			keyarray =
				PadKey (
					tsj (
						information.Description,
						information.Level));

		information.PrimaryKey =
			LicenseStorage
				.tua (
					information.RsaProvider,
					keyarray);

		var des	= DES.Create ();

		// Creating our DES algorithm

		var
			dummy =
				new byte[LicenseStorage.tum (16)];

		// The IV is the first seven key bytes followed by zeros, so keyarray must hold at least
		// seven bytes.
		Array.Copy (
			keyarray,
			0,
			dummy,
			0,
			7);

		des.Key =
			desKey;

		des.IV =
			dummy;

		var
			encFooter =
				des
					.CreateEncryptor ()
					.TransformFinalBlock (
						keyarray,
						0,
						keyarray.Length);

		dummy =
			new byte[LicenseStorage.tum (
				information
					.Level)];

		// Copies Level bytes, so the encrypted footer must be at least Level bytes long or
		// Array.Copy throws.
		Array.Copy (
			encFooter,
			0,
			dummy,
			0,
			information
				.Level);

		dummy =
			PadKey (dummy);

		information.SecondaryKey =
			LicenseStorage
				.tua (
					information.RsaProvider,
					dummy);
	}

	#endregion

	#region Static Helper Functions

	/// <summary>
	/// Tries to read the first line of the supplied file.
	/// </summary>
	protected virtual string ReadLicenseText (string filename)
	{
		// Stays null when the file is missing or a handled error occurs. Only the first line is
		// read, which matches the single line WriteLicenseFile writes.
		string result = null;

		try
		{
			if (
				File.Exists (
					filename))
			{
				using (
					Stream stream =
						new FileStream (
							filename,
							FileMode.Open,
							FileAccess.Read,
							FileShare.Read)
				)
				{
					using (
						var
							reader =
								new StreamReader (
									stream)
					)
					{
						result =
							reader
								.ReadLine ();
					}
				}
			}
		}
		catch
			(
				Exception			exception
			)
		{
			// When LicenseStorage.wag is false the original exception propagates. Otherwise it is
			// logged and null is returned.
			if (!LicenseStorage.wag)
			{
				throw;
			}

			var
				msg =
					string
						.Format (
							LicenseMessages.ReadErrorFormat,
							exception.Message,
							filename);

			LogMessage (
				LicenseMessages.ReadLogFormat,
				msg);
		}

		return
			result;
	}

	/// <summary>
	/// Make sure the directory exists and save the license to the file.
	/// </summary>
	protected virtual void WriteLicenseFile (string filename, string uriString)
	{
		try
		{
			var
				pathDir    =
					Path
						.GetDirectoryName (filename);

			if (
				!Directory
					.Exists (
						pathDir))
			{
				Directory
					.CreateDirectory (
						pathDir);
			}

			// FileMode.Create overwrites any existing license. FileShare.None keeps readers out
			// until the write completes.
			using (
				var
					outFileStream = new FileStream (
						filename,
						FileMode.Create,
						FileAccess.Write,
						FileShare.None)
			)

			using (
				var
					sw = new StreamWriter (outFileStream)
			)
			{
				sw.WriteLine (
					uriString);
			}
		}
		catch
			(
				Exception		exception
			)
		{
			// The same rule as reading applies: rethrow unless LicenseStorage.wag is set,
			// otherwise log and continue.
			if (!LicenseStorage.wag)
			{
				throw;
			}

			var
				msg =
					string
						.Format (
							LicenseMessages.WriteErrorFormat,
							exception.Message,
							filename);

			LogMessage (
				LicenseMessages.WriteLogFormat,
				msg);
		}
	}

	protected virtual string GetStorageKey (LicenseContext context, Type featurespec)
	{
		return
			LicenseStorage.tul (
				context,
				featurespec);
	}

	protected virtual string BuildStorageKeyName (LicenseContext context, Type featurespec)
	{
		var
			fullAppSettingsPath =
				GetStorageKey (
					context,
					featurespec);

		return
			string
				.Format (
					StringTable.vuj (29003),
					fullAppSettingsPath,
					featurespec.FullName);
	}

	/// <summary>
	/// Formats the caption with the current product name and reports the
	/// message.
	/// </summary>
	protected virtual void LogMessage (string format, string argument)
	{
		// Falls back to the default name when no settings record has been loaded.
		var
			lpText =
				currentRecord != null ?
					currentRecord
						.UserName : LicenseMessages.DefaultStorageFolder;

		LicenseStorage
			.tuk (
				string
					.Format (
						format,
						lpText),
				argument);
	}

	#endregion

#region Private Fields

	readonly ILogger logger;

	/// <summary>
	/// The characters that can appear in an encrypted string.
	/// </summary>
	internal const string
		KeyAlphabet	=
			"23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// The key used by the DES algorithm.
	/// </summary>
	static byte[]
		desKey;

	/// <summary>
	/// The initialization vector used by the DES algorithm.
	/// </summary>
	static byte[]
		desIV;

	/// <summary>
	/// Stores a static set of properties.
	/// </summary>
	static EncryptedSettings
		currentRecord;

#endregion
}
