using System;

namespace MinonexBackendLib
{
    /// <summary>
    /// What remote callers hold a ColdfusionBackendServer through.
    /// </summary>
    public interface ColdfusionRemotingInterface
    {
        void InstallColdfusion(String sitename);
        void UninstallColdfusion(String sitename);
        void IsColdfusionInstalled();
    }
}
