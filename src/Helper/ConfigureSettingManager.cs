/*
 * Loads and saves the local settings as indented JSON in the program folder, and keeps the PIN
 * state on a ConfigureSetting passed in by the caller. SetPin and ClearPin reset the failure count
 * and lockout together with the PIN. CheckPinWithLockout counts wrong entries in a row and, on the
 * fifth, sets a lockout deadline in UTC ticks. None of the PIN methods save, so the caller must
 * call Serialize afterwards.
 */
using System;
using System.IO;
using System.Text.Json;
using ObriDex.Config;
using ObriDex.Models;

namespace ObriDex.Helper
{
    /// <summary>
    /// Reads and writes configure.json, and holds the PIN rules: the PIN is stored only as a
    /// <see cref="PinHasher"/> record, and after <see cref="MaxPinAttempts"/> wrong entries in a row
    /// the PIN is locked for <see cref="LockoutSeconds"/>.
    /// </summary>
    public class ConfigureSettingManager
    {
        public enum PinCheck { Correct, Wrong, LockedOut }

        public const int MaxPinAttempts = 5;
        public const int LockoutSeconds = 300;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public string FileName { get; } = Path.Combine(Global.AppBaseDirectory, "configure.json");

        public ConfigureSetting Deserialize()
        {
            // A missing file throws from File.ReadAllText; a file whose JSON body is null yields
            // default settings.
            return JsonSerializer.Deserialize<ConfigureSetting>(File.ReadAllText(FileName)) ?? new ConfigureSetting();
        }

        public void Serialize(ConfigureSetting setting)
        {
            File.WriteAllText(FileName, JsonSerializer.Serialize(setting, JsonOptions));
        }

        public bool HasPin(ConfigureSetting setting)
        {
            // A legacy plaintext PIN also counts, so settings written before hashing still require
            // a PIN.
            return !string.IsNullOrEmpty(setting?.PinHash) || !string.IsNullOrEmpty(setting?.PinCode);
        }

        public void SetPin(ConfigureSetting setting, string pin)
        {
            setting.PinHash = PinHasher.Hash(pin);
            // The plaintext is blanked whenever a hash is set, so later checks go through the hash
            // only.
            setting.PinCode = "";
            setting.FailedPinAttempts = 0;
            setting.LockoutUntilTicks = 0;
        }

        public void ClearPin(ConfigureSetting setting)
        {
            setting.PinHash = "";
            setting.PinCode = "";
            setting.FailedPinAttempts = 0;
            setting.LockoutUntilTicks = 0;
        }

        public bool IsPinLockedOut(ConfigureSetting setting, out int remainingSeconds)
        {
            long remaining = setting.LockoutUntilTicks - DateTime.UtcNow.Ticks;
            // Rounds up to whole seconds: 12,000,000 ticks left (1.2 s) reports 2, so a lockout
            // that is still running never shows a wait of 0.
            remainingSeconds = remaining > 0 ? (int)Math.Ceiling((double)remaining / TimeSpan.TicksPerSecond) : 0;
            return remaining > 0;
        }

        /// <summary>
        /// Checks <paramref name="pin"/> and updates the failure count and lockout on
        /// <paramref name="setting"/>; the caller saves it.
        /// </summary>
        public PinCheck CheckPinWithLockout(ConfigureSetting setting, string pin, out int waitSeconds)
        {
            if (IsPinLockedOut(setting, out waitSeconds)) return PinCheck.LockedOut;

            // A stored hash takes precedence; the legacy PinCode is compared only when PinHash
            // does not look hashed, and an empty PinCode never matches.
            bool correct = PinHasher.LooksHashed(setting.PinHash)
                ? PinHasher.Verify(pin, setting.PinHash)
                : !string.IsNullOrEmpty(setting.PinCode) && setting.PinCode == pin;

            if (correct)
            {
                setting.FailedPinAttempts = 0;
                setting.LockoutUntilTicks = 0;
                return PinCheck.Correct;
            }

            setting.FailedPinAttempts++;
            // Wrong entries 1 to 4 return Wrong; the fifth reaches MaxPinAttempts and falls
            // through to the lockout.
            if (setting.FailedPinAttempts < MaxPinAttempts) return PinCheck.Wrong;

            // The counter restarts at 0, so after the 300-second lockout the user again gets five
            // tries.
            setting.FailedPinAttempts = 0;
            setting.LockoutUntilTicks = DateTime.UtcNow.AddSeconds(LockoutSeconds).Ticks;
            waitSeconds = LockoutSeconds;
            return PinCheck.LockedOut;
        }
    }
}
