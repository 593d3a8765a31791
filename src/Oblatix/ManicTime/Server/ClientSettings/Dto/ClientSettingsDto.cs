/*
 * Shape of the client settings JSON and of deployment.json, holding the licensing section.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsDto
{
    public ClientSettingsLicensingDto? Licensing { get; set; }
}
