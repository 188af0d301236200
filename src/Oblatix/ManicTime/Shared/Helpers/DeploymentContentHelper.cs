using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class DeploymentContentHelper
{
    /// <summary>
    /// For display the stored client password is left out; otherwise the settings stay as stored.
    /// </summary>
    public static void Prepare(DeploymentFileDto? deploymentFile, bool forDisplay)
    {
        if (forDisplay && deploymentFile?.Server != null)
        {
            deploymentFile.Server.Password = null;
        }
    }
}
