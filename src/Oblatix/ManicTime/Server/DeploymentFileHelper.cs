using System.Text.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The server's deployment file, deployment.json beside the program.
/// </summary>
public static class DeploymentFileHelper
{
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "deployment.json");

    /// <summary>
    /// A licence in the deployment file replaces the given one.
    /// </summary>
    public static void ApplyDeploymentSettings(ClientSettingsLicensingDto? licensing)
    {
        var license = Read()?.Licensing?.License;
        if (licensing != null && license != null)
        {
            licensing.License = license;
        }
    }

    public static void SaveLicense(ClientSettingsLicensingDto licensing)
    {
        var deployment = Read() ?? new ClientSettingsDto();
        deployment.Licensing = licensing;
        File.WriteAllText(FilePath, JsonSerializer.Serialize(deployment, JsonSerializerOptions.Web));
    }

    private static ClientSettingsDto? Read() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<ClientSettingsDto>(File.ReadAllText(FilePath), JsonSerializerOptions.Web) : null;
}
