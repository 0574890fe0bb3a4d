/*
 * Holds the process-wide license state and keeps it in step with stored system state and the
 * license backend. Initialize must run first, because UpdateLicenseAsync uses both the logger and
 * the RSA engine it sets up. UpdateLicenseAsync verifies the signed license stored in the License
 * system state and calls the backend when a refresh is due. It then saves a status message, the
 * extended-version and feature-extension flags, and passes vendor ids to the authentication
 * engine. The static counters remember the last concurrent user count reported and whether it has
 * been sent.
 */
using HydraShared.Entities;
using SolteTra.ProductInteractionClasses;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace HydraShared
{
    public static class HydraLicense
    {
        /// <summary>
        /// Null until Initialize runs, and later calls dereference it with '!'.
        /// </summary>
        public static Tools.CryptoRsa? LicenseCryptoRsaEngine;
        private static ILogger? _logger;
        private static int _concurrentUserUsage = 0;
        /// <summary>
        /// Cleared whenever the reported count does not drop, which makes the next update contact
        /// the backend.
        /// </summary>
        private static bool _concurrentUserHasBeenSent = false;

        public static void Initialize(ILogger logger)
        {
            _logger = logger;

            LicenseCryptoRsaEngine = new Tools.CryptoRsa();
            LicenseCryptoRsaEngine.Initialize(Config.LicensePublicKey);
        }

        /// <summary>
        /// The machine id is the uppercased WEBSITE_HOSTNAME, else Computername, else "unknown";
        /// the same id is computed again in UpdateLicenseAsync.
        /// </summary>
        public static ProductInteractionHydra ProductInteractionHydra { get; set; } = new((Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? Environment.GetEnvironmentVariable("Computername") ?? "unknown").ToUpper());

        public static async Task UpdateLicenseAsync(int concurrentUser = 0, bool force = false)
        {


            // Example: the last count was 5 and the new one is 7 or 5, so the flag is cleared and
            // the backend is called; a new count of 3 keeps the flag, but 3 still becomes the
            // count sent next time.
            if (concurrentUser >= _concurrentUserUsage)
            {
                _concurrentUserHasBeenSent = false;
            }
            _concurrentUserUsage = concurrentUser;

            _logger!.LogDebug("Try to update license");
            var id = (Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? Environment.GetEnvironmentVariable("Computername") ?? "unknown").ToUpper();

            var systemState = await Repository.SystemStateGetAsync(SystemStateType.License);
            if (systemState is not null)
            {
                if (!string.IsNullOrEmpty(systemState.Store))
                {
                    try
                    {
                        ProductInteractionHydra = JsonConvert.DeserializeObject<ProductInteractionHydra>(LicenseCryptoRsaEngine!.ReadSignedData(systemState.Store))!;
                        // A stored license issued for a different machine id is replaced by a new
                        // instance for this machine.
                        if (ProductInteractionHydra.Id != id) ProductInteractionHydra = new ProductInteractionHydra(id);
                    }
                    catch (Exception ex)
                    {
                        // If verification or parsing fails, the in-memory license from earlier
                        // calls stays in use.
                        _logger.LogDebug(ex, $"Couldn't deserialize stored license key");
                    }
                }
            }
            else
            {
                // No stored row exists yet, so a new License row is created; it is saved at the
                // end.
                systemState = new SystemState { Id = SystemStateType.License };
            }

            var notification = "";
            // check if is is necessary to update the license
            if (!ProductInteractionHydra.IsLicensedOrTrialAndValid() || force || !_concurrentUserHasBeenSent ||
                ProductInteractionHydra.HeartBeatTime.AddHours(24) < DateTime.UtcNow)
            {
                // The backend is called when the license is neither licensed nor in a valid trial,
                // on force, when the count is unsent, or when the last heartbeat is over 24 hours
                // old.
                _logger.LogDebug($"Updating from backend");
                try
                {
                    var client = HydraHttpStaticClient.GetClient();
                    // The concurrent count is AES-encrypted and URL-encoded; all parameters are
                    // appended to the configured URL with a leading '&', and a null index becomes
                    // "0".
                    var urlUpdate = client.GetStringAsync($"{Config.LicenseBackendUrl}&id={ProductInteractionHydra.Id}&product=hydra&concurrentUserMax={HttpUtility.UrlEncode(Tools.CryptoAes.EncryptString(_concurrentUserUsage.ToString(), Config.LicenseAesKey))}&version={Assembly.GetExecutingAssembly()?.GetName()?.Version}&tenant={Hydra.GetMasterTenant()}&index={Config.HydraIndex ?? "0"}");
                    // Set before the response is awaited, so a request that fails still counts as
                    // sent.
                    _concurrentUserHasBeenSent = true;

                    var providerKeyResponse = await urlUpdate;
                    if (providerKeyResponse is null)
                    {
                        _logger.LogWarning(
                            $"Unable to update the license key. The return value was null. Current state: Is licensed: {ProductInteractionHydra.IsLicensed}, Valid to: {ProductInteractionHydra.ValidTo}, Trial to: {ProductInteractionHydra.TrialTo}");
                    }
                    else
                    {
                        var pi = JsonConvert.DeserializeObject<ProductInteractionHydra>(LicenseCryptoRsaEngine!.ReadSignedData(providerKeyResponse));
                        _logger.LogInformation($"License code retrieved: {providerKeyResponse}");
                        // A response whose id differs from the current one is dropped, leaving the
                        // stored license unchanged.
                        if (pi!.Id == ProductInteractionHydra.Id)
                        {
                            LicenseCryptoRsaEngine.ReadSignedData(providerKeyResponse);
                            ProductInteractionHydra = pi;
                            // The raw signed text is stored so the next call can verify it again
                            // when it loads the row.
                            systemState.Store = providerKeyResponse;

                            if (!string.IsNullOrEmpty(pi.Notification))
                            {
                                // The backend notification becomes a prefix, separated by " - ",
                                // on the saved message.
                                notification = pi.Notification + " - ";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        $"Unable to update the license key. Current state: Is licensed: {ProductInteractionHydra.IsLicensed}, Valid to: {ProductInteractionHydra.ValidTo}, Trial to: {ProductInteractionHydra.TrialTo}");
                }
            }


            var stateMessage = "";
            var showMessage = true;

            // Cases are tested in order: expired ValidTo, valid trial, valid license, then
            // community. Example: ValidTo has passed but the trial is valid, so the critical
            // message names TrialTo instead of saying the engine stops.
            if (ProductInteractionHydra.ValidTo < DateTime.UtcNow)
            {
                stateMessage =
                    "The license key couldn't be refreshed for a while and is now invalid. Please make sure that the web app can communicate with the vendors' backend." +
                    (!ProductInteractionHydra.IsTrialAndValid() ? " The engine will be stopped." : $" The trial mode ends {ProductInteractionHydra.TrialTo:g}");
                _logger.LogCritical(stateMessage);
            }
            else if (ProductInteractionHydra.IsTrialAndValid())
            {
                stateMessage = $"The engine is running in the trial mode up to {ProductInteractionHydra.TrialTo:g}";
                _logger.LogDebug(stateMessage);
            }
            else if (ProductInteractionHydra.IsLicensedAndValid())
            {
                stateMessage = $"The engine is licensed. License key will be refreshed before {ProductInteractionHydra.ValidTo:g}";
                // A valid license with no notification hides the message.
                if (string.IsNullOrEmpty(notification)) showMessage = false;
                _logger.LogDebug(stateMessage);
            }
            else
            {
                stateMessage =
                    $"The engine is not licensed and not in the trial mode. I'm running in the community version (max. {ProductInteractionHydra.CommunityTenantLimit} tenants and max. {ProductInteractionHydra.CommunitySessionHostLimit} session hosts per host pool";
                _logger.LogDebug(stateMessage);
            }

            systemState.Message = notification + stateMessage;
            systemState.ShowMessage = showMessage;
            await Repository.SystemStateSetOrUpdateAsync(systemState);

            // store for us information
            var systemStateExtended = new SystemState
            {
                Id = SystemStateType.ExtendedVersion,
                Store = ProductInteractionHydra.ExtendedVersion ? "1" : "0"
            };
            // The extended version is stored as "1" or "0", and the feature extension as its
            // string form.
            var systemFeatureExtension = new SystemState
            {
                Id = SystemStateType.FeatureExtension,
                Store = ProductInteractionHydra.FeatureExtension.ToString()
            };

            if (!string.IsNullOrEmpty(ProductInteractionHydra.OverWriteCountryCode))
            {
                // Runs before the two flag rows are written.
                await Hydra.IsUsVersion(ProductInteractionHydra.OverWriteCountryCode, true);
            }

            await Repository.SystemStateSetOrUpdateAsync(systemStateExtended);
            await Repository.SystemStateSetOrUpdateAsync(systemFeatureExtension);

            // update authentication engine if necessary
            AuthenticationEngine.SetAssignmentId(ProductInteractionHydra.VendorOldId, ProductInteractionHydra.VendorCurrentId);
        }
    }
}
