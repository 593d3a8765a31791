namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file handed to clients.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsPathsDto? Paths { get; set; }

    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// "forbid" tells clients that their own settings may not override these.
    /// </summary>
    public string? _override { get; set; }

    /// <summary>
    /// Content that forbids overriding can't itself be changed.
    /// </summary>
    public void AssertOverride()
    {
        if (_override == "forbid")
        {
            throw new InvalidOperationException("The deployment content may not be overridden.");
        }
    }

    /// <summary>
    /// With locked set, the client password is withheld from this content; without it the password
    /// stays for the caller's own use.
    /// </summary>
    public void AssertPasswordLocked(bool locked)
    {
        if (locked && Server != null)
        {
            Server.Password = null;
        }
    }
}
