/*
 * Tests ProvisionContract. ParseMode picks a provisioning mode from command-line arguments.
 * FromActivation turns an activation result into a process exit code.
 */
using ObriDex.Helper;
using ObriDex.Services;
using Xunit;

namespace ObriDex.Tests
{
    public class ProvisionContractTests
    {
        /// <summary>
        /// The prefixes --, / and - are all accepted and case is ignored. With reprovision,
        /// provision and reset all given, the expected mode is Reset. No arguments at all gives
        /// Gui.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--provision" }, ProvisionMode.Provision)]
        [InlineData(new[] { "/reset" }, ProvisionMode.Reset)]
        [InlineData(new[] { "-REPROVISION" }, ProvisionMode.Reprovision)]
        [InlineData(new[] { "--reprovision", "--provision", "--reset" }, ProvisionMode.Reset)]
        [InlineData(new string[0], ProvisionMode.Gui)]
        public void Program_reads_its_mode_from_the_arguments(string[] args, ProvisionMode expected)
        {
            Assert.Equal(expected, ProvisionContract.ParseMode(args));
        }

        [Fact]
        public void Activation_result_maps_to_its_exit_code()
        {
            var protectedStatus = new ProtectionStatus { State = ProtectionState.Protected };
            var unprotected = new ProtectionStatus { State = ProtectionState.Unprotected };

            Assert.Equal(ProvisionExitCode.Success, ProvisionContract.FromActivation(
                new ActivationResult { Success = true, Outcome = ActivationOutcome.Activated, Status = protectedStatus }));
            // Success is gated on a protected status, not on the success flag alone.
            Assert.Equal(ProvisionExitCode.VerifyFailed, ProvisionContract.FromActivation(
                new ActivationResult { Success = true, Outcome = ActivationOutcome.VerificationFailed, Status = unprotected }));
            // A result with no Status and no Success flag still maps by its Outcome, so StampError
            // gives StampInvalid.
            Assert.Equal(ProvisionExitCode.StampInvalid, ProvisionContract.FromActivation(
                new ActivationResult { Outcome = ActivationOutcome.StampError }));
            // A null result maps to Unexpected.
            Assert.Equal(ProvisionExitCode.Unexpected, ProvisionContract.FromActivation(null));
        }
    }
}
