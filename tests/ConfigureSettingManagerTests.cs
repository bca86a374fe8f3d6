/*
 * Tests PIN handling in ConfigureSettingManager. A PIN set through SetPin is kept only in hashed
 * form. CheckPinWithLockout counts wrong attempts and resets the count on success. After
 * MaxPinAttempts wrong tries it reports LockedOut, even for the right PIN.
 */
using ObriDex.Helper;
using ObriDex.Models;
using Xunit;

namespace ObriDex.Tests
{
    public class ConfigureSettingManagerTests
    {
        private readonly ConfigureSettingManager _manager = new ConfigureSettingManager();

        [Fact]
        public void A_set_PIN_is_stored_hashed_and_checks()
        {
            var setting = new ConfigureSetting();
            _manager.SetPin(setting, "1357");

            Assert.True(PinHasher.LooksHashed(setting.PinHash));
            // Concatenating both fields checks in one assert that neither the hash field nor the
            // PinCode field holds the plain digits.
            Assert.DoesNotContain("1357", setting.PinHash + setting.PinCode);
            Assert.Equal(ConfigureSettingManager.PinCheck.Wrong, _manager.CheckPinWithLockout(setting, "0000", out _));
            Assert.Equal(1, setting.FailedPinAttempts);
            Assert.Equal(ConfigureSettingManager.PinCheck.Correct, _manager.CheckPinWithLockout(setting, "1357", out _));
            Assert.Equal(0, setting.FailedPinAttempts);
        }

        [Fact]
        public void Repeated_wrong_PINs_lock_out_even_the_right_one()
        {
            var setting = new ConfigureSetting { PinCode = "1357" }; // a legacy plaintext PIN
            // A plaintext PinCode with no hash still checks as Correct.
            Assert.Equal(ConfigureSettingManager.PinCheck.Correct, _manager.CheckPinWithLockout(setting, "1357", out _));

            // Starting at 1 gives MaxPinAttempts minus one Wrong answers. The next wrong try
            // reaches the limit, returns LockedOut and sets the wait to LockoutSeconds.
            for (int i = 1; i < ConfigureSettingManager.MaxPinAttempts; i++)
                Assert.Equal(ConfigureSettingManager.PinCheck.Wrong, _manager.CheckPinWithLockout(setting, "0000", out _));
            Assert.Equal(ConfigureSettingManager.PinCheck.LockedOut, _manager.CheckPinWithLockout(setting, "0000", out int wait));
            Assert.Equal(ConfigureSettingManager.LockoutSeconds, wait);

            Assert.True(_manager.IsPinLockedOut(setting, out _));
            Assert.Equal(ConfigureSettingManager.PinCheck.LockedOut, _manager.CheckPinWithLockout(setting, "1357", out _));
        }
    }
}
