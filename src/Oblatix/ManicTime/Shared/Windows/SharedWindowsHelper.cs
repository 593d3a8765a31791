namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain the machine belongs to, or of the machine itself.
    /// </summary>
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
