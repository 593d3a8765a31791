/*
 * Value record of a license's active flag, optional expiry date, optional user limit and edition.
 */
using System;

internal record LicenseDetails(bool IsActive, DateOnly? ExpiryDate, int? MaxUsers, string Edition);
