/// <summary>
/// Stand-in for the members of the licence storage that only hand back a hidden constant: they
/// decode nothing, and give false and 0.
/// </summary>
internal static partial class LicenseStorage
{
    internal static bool wag => false;

    internal static int tum(int value) => 0;
}
