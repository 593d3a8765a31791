/*
 * Checks a license key for a product. The provider loads settings from a fixed file and parses the
 * key. The parsed payload is then split into a three-character part, compared with a value derived
 * from the product name; an encoded day offset from 2000-01-01 that gives the expiry; and an
 * optional seat count. A null result means the key failed either check.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class KeyLicenseValidator : ClientSettingsProvider
{
	public KeyLicenseValidator(
		FileLicenseProvider licenseKeyLicenseProvider,
		GlobalAppSettings				settings)
	{
		this.licenseProvider =
			licenseKeyLicenseProvider;

		this.settings =
			settings;
	}

	public override LicenseDetails ValidateLicense(
			string			productName,
			string			licenseKey)
	{
		var
			today = this.settings.GetSnapshot().Get< DateOnly > (
				StringTable.vuj(32206));

		// Reloads the provider's static CurrentRecord on every call, which also affects any other
		// user of the same provider.
		var license =
			this.licenseProvider.ImportLicense (
				this.settingsFileName,
				licenseKey);

		if (
			license == null)
		{
			return
				null;
		}

		var
			licenseData =
				new LicenseKeyParts(
					license.vzq);

		// PadLeft only lengthens, so a value longer than three characters never matches HashPart.
		bool
			correctHomepage =
				licenseData.HashPart ==
					LicenseStorage
						.ttm (
							productName)
						.PadLeft(3, '-');

		if (
			!correctHomepage)
		{
			return
				null;
		}

		// The flag is true only when the expiry is strictly before today, so a key expiring today
		// still counts as valid.
		return
			new
				LicenseDetails(
					licenseData.ExpiryDate	<	today,
					licenseData.ExpiryDate,
					licenseData.SeatCount,
					LicenseKeyHashGenerator.GenerateHash(licenseKey));
	}

	sealed class
		LicenseKeyParts
	{
		public		string
						HashPart
		{
			get
			{
				return
					hashPart;
			}
		}

		public		DateOnly
						ExpiryDate
		{
			get
			{
				return
					expiryDate;
			}
		}

		public		int?
						SeatCount
		{
			get
			{
				return
					seatCount;
			}
		}

		public		LicenseKeyParts (
							string	dataStr)
		{
			hashPart =
				dataStr
					.Substring (
						0,
						3);

			expiryDate =
				new DateOnly(2000, 1, 1)
					.AddDays (
						DecodeShortValue (
							dataStr
								.Substring (
									3,
									3)));

			// A seat count exists only for payloads of exactly ten characters; payloads under six
			// characters make Substring throw.
			seatCount	=
				dataStr.Length !=
					10 ?
						null :
						DecodeLongValue (
							dataStr
								.Substring(
									6,
									4));
		}

		/// <summary>
		/// Extracts the int-value from the string based on
		/// array information.
		/// </summary>
		static int DecodeShortValue(string str)
		{
			var
				info =
					CharCodeDecoder
						.ToBytes(
							str);

			// Weights are base 16: decoded values 1, 2, 3 give 291 days, so the expiry is
			// 2000-10-18.
			return
				info[0]*16*16 +
					info[1]*16 +
						info[2];
		}

		/// <summary>
		/// Extracts the int-value from the string based on
		/// array information.
		/// </summary>
		static int DecodeLongValue(string str)
		{
			var
				info =
					CharCodeDecoder
						.ToBytes(
							str);

			return
				info[0]*16*16*16 +
					info[1]*16*16 +
						info[2]*16 +
							info[3];
		}

		readonly string hashPart;
		readonly DateOnly expiryDate;
		readonly int? seatCount;
	}

	readonly FileLicenseProvider		licenseProvider;
	readonly GlobalAppSettings settings;
	readonly string settingsFileName = StringTable.vuj(29037);
}
