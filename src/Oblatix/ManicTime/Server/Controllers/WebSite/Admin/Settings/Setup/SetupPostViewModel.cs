namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SetupPostViewModel
{
    /// <summary>
    /// "custom" sets the clients' data folder to DataFolder.
    /// </summary>
    public string? DataFolderOption { get; set; }

    public string? DataFolder { get; set; }

    public string? ServerUrl { get; set; }

    public bool SendAsFollowingUser { get; set; }

    public string? ClientUsername { get; set; }

    public string? ClientPassword { get; set; }

    public bool UpdateClientPassword { get; set; }
}
