/*
 * Paths section of the deployment content: the clients' data folder.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}
