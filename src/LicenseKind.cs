/// <summary>
/// Names the two licence kinds, Free and Paid, as plain values.
/// </summary>
internal enum LicenseKind
{
    Free,
    Paid,
}
