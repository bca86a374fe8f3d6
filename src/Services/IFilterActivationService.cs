using ObriDex.Helper;
using ObriDex.Models;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Nett;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ObriDex.Services
{
    /// <summary>
    /// The activation contract shared by the GUI and the provisioning runner.
    /// </summary>
    public interface IFilterActivationService
    {
        /// <summary>Verify the current protection status.</summary>
        Task<ProtectionStatus> VerifyAsync(VerifyContext context, CancellationToken cancellationToken = default);

        /// <summary>Activate filtering for the given tier and verify.</summary>
        Task<ActivationResult> ActivateAsync(FilterTier tier, CancellationToken cancellationToken = default);

        /// <summary>Authorized deactivation.</summary>
        Task<ActivationResult> DeactivateAsync(FilterAuthorization authorization, CancellationToken cancellationToken = default);

        /// <summary>
        /// Re-apply (or reset) the interface DNS settings. Returns true on success.
        /// </summary>
        Task<bool> ReapplyInterfacesAsync(bool enable, CancellationToken cancellationToken = default);
    }
}
