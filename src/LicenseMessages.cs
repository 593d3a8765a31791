/// <summary>
/// The fields are public and writable. The static constructor only ensures they are never null,
/// since string.Format throws on a null format.
/// </summary>
internal static class
	LicenseMessages
{
	/// <summary>
	/// Message format used when reading a license file fails.
	/// </summary>
	public static string
		ReadErrorFormat;

	/// <summary>
	/// Caption format used when reading a license file fails.
	/// </summary>
	public static string
		ReadLogFormat;

	/// <summary>
	/// Default license file name.
	/// </summary>
	public static string
		DefaultFileName;

	/// <summary>
	/// Default license key name.
	/// </summary>
	public static string
		DefaultKeyName;

	/// <summary>
	/// Name used in messages when no settings have been loaded.
	/// </summary>
	public static string
		DefaultStorageFolder;

	/// <summary>
	/// Message format used when writing a license file fails.
	/// </summary>
	public static string
		WriteErrorFormat;

	/// <summary>
	/// Caption format used when writing a license file fails.
	/// </summary>
	public static string
		WriteLogFormat;

	/// <summary>
	/// Initializes the messages.
	/// </summary>
	static		LicenseMessages ()
	{
		ReadErrorFormat =
			string.Empty;

		DefaultKeyName =
			string.Empty;

		DefaultStorageFolder =
			string.Empty;

		WriteErrorFormat =
			string.Empty;

		DefaultFileName =
			string.Empty;

		ReadLogFormat =
			string.Empty;

		WriteLogFormat =
			string.Empty;
	}
}
