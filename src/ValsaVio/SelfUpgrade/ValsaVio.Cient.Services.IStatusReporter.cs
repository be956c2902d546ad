/*
 * Write-only sink for a progress message and a percentage complete.
 */
namespace ValsaVio.SelfUpgrade
{
    using ValsaVio.Client;

    using ValsaVio.Client.Network;
    using Microsoft.WindowsMobile.Status;

    interface IStatusReporter
    {
        string Message { set ; }

        int PercentComplete { set ; }
    }
}
