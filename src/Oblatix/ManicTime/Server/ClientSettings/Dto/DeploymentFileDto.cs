namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file handed to ManicTime clients at installation.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// "forbid" tells the client that the file's values replace its own.
    /// </summary>
    public string? _override { get; set; }
}
