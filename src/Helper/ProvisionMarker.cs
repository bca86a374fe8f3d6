using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using System;
using System.Text.Json;
using ObriDex.Config;
using ObriDex.Models;

namespace ObriDex.Helper
{
    /// <summary>
    /// The machine-wide PROVISIONED marker under HKLM (64-bit registry view).
    ///
    /// It is written ONLY after verification passes, never optimistically, together with the
    /// version that wrote it and the time of verification.
    ///
    /// It stores a machine-AUTHORITATIVE record of what this run applied (protect / blocknet), so a
    /// later re-provision can re-derive the management set without trusting the per-user sentinels.
    /// </summary>
    public static class ProvisionMarker
    {
        /// <summary>HKLM key the machine marker lives under.</summary>
        private const string MarkerKey = @"SOFTWARE\TelviRel\Provisioned";
        private const string ValueProtected = "Protected";       // DWORD 1
        private const string ValueVersion = "Version";           // REG_SZ version
        private const string ValueVerifiedUtc = "VerifiedUtc";   // REG_SZ ISO-8601
        private const string ValueAppliedProtect = "AppliedProtect"; // DWORD 1/0 - /protect was applied this run
        private const string ValueAppliedBlockNet = "AppliedBlockNet"; // DWORD 1/0 - /blocknetwork was applied this run

        private static readonly ILogger Logger = Log.ForContext(typeof(ProvisionMarker));

        /// <summary>
        /// Write (using the 64-bit registry view) the machine-wide VERIFIED marker plus the machine
        /// record of what this run applied. Returns false (and never throws) if it cannot be written;
        /// the caller must not report success when it fails.
        /// </summary>
        public static bool WriteVerified(bool appliedProtect, bool appliedBlockNet)
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = root.CreateSubKey(MarkerKey, writable: true);

                if (key == null)
                {
                    Logger.Error("ProvisionMarker: could not create marker key {Key}", MarkerKey);
                    return false;
                }

                key.SetValue(ValueProtected, 1, RegistryValueKind.DWord);
                key.SetValue(ValueVersion, "1.7.15", RegistryValueKind.String);
                key.SetValue(ValueVerifiedUtc, DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                key.SetValue(ValueAppliedProtect, appliedProtect ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue(ValueAppliedBlockNet, appliedBlockNet ? 1 : 0, RegistryValueKind.DWord);

                Logger.Information("ProvisionMarker: wrote verified marker for {Version}", "1.7.15");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProvisionMarker: failed to write marker");
                return false;
            }
        }

        /// <summary>
        /// Read the machine record of what the last provision applied, so a later re-provision can
        /// re-derive the management set. Returns (null) for both values when not provisioned / unreadable.
        /// </summary>
        public static void ReadApplied(out bool? appliedProtect, out bool? appliedBlockNet)
        {
            appliedProtect = null;
            appliedBlockNet = null;

            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = root.OpenSubKey(MarkerKey, writable: false);

                if (key is null) return;

                if (key.GetValue(ValueAppliedProtect) is int p) appliedProtect = p == 1;
                if (key.GetValue(ValueAppliedBlockNet) is int b) appliedBlockNet = b == 1;
            }
            catch
            {
                // Unreadable marker -> treat as no record.
            }
        }

        /// <summary>
        /// Delete the marker.
        /// </summary>
        public static void Remove()
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? parent = root.OpenSubKey(@"SOFTWARE\TelviRel", writable: true);

                parent?.DeleteSubKeyTree("Provisioned", throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "ProvisionMarker: failed to remove marker");
            }
        }

        /// <summary>
        /// True only when the marker exists and its Protected value is 1.
        /// </summary>
        public static bool IsProvisioned()
        {
            try
            {
                using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = root.OpenSubKey(MarkerKey, writable: false);

                if (key == null) return false;

                return key.GetValue(ValueProtected) is int p && p == 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
