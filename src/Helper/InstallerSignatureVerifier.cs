/*
 * Checks an installer's Authenticode signature through WinVerifyTrust, then compares the signing
 * certificate's subject and issuer names with fixed expectations. Verify rejects a missing path
 * first and calls VerifyTrust, mapping any nonzero trust result to Untrusted. Only after a zero
 * result does it read the signer certificate from the file to choose between Valid and
 * WrongPublisher. VerifyTrust marshals the file info into unmanaged memory, runs a verify call and
 * then a close call on the same state, and frees that memory in a finally block. Every outcome
 * sets detail to a short text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ObriDex.Helper
{
    /// <summary>
    /// Authenticode verification for an installer.
    /// Revocation is checked for the whole chain using only cached CRL/OCSP data, so the check
    /// never waits on the network. On top of that the function pins the publisher subject and issuer.
    /// </summary>
    public static class InstallerSignatureVerifier
    {
        // Expected publisher of signed installers.
        private const string ExpectedSignerCommonName = "TelviRel Inc.";
        /// <summary>
        /// Matched as a case-insensitive substring of the issuer's simple name. The signer name, by
        /// contrast, must equal ExpectedSignerCommonName apart from letter case.
        /// </summary>
        private const string ExpectedIssuerFragment = "GlobalSign";

        public enum Result
        {
            Valid,              // signature OK and publisher matches
            Untrusted,          // unsigned or tampered
            WrongPublisher,     // valid signature but different subject
            /// <summary>
            /// Also returned when the signer certificate cannot be read after a successful trust
            /// check.
            /// </summary>
            Error               // file missing / API error
        }

        // P/Invoke for WinVerifyTrust
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Sequential layout makes the marshaller write fields in declaration order, matching the
        /// native struct that WINTRUST_DATA.pFile points to. cbStruct carries its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_REVOCATION_CHECK_CHAIN = 64;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 4096;

        public static Result Verify(string filePath, out string detail)
        {
            detail = "";

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                detail = "file missing";
                return Result.Error;
            }

            uint rc;
            try
            {
                rc = VerifyTrust(filePath);
            }
            catch (Exception ex)
            {
                detail = "wintrust error: " + ex.Message;
                return Result.Error;
            }

            // WinVerifyTrust returns zero only on success. Any other code is written to detail in
            // eight-digit hex so the failing status can be identified.
            if (rc != 0)
            {
                detail = $"WinVerifyTrust=0x{rc:X8}";
                return Result.Untrusted;
            }

            try
            {
                // Reached only after the trust check passed. CreateFromSignedFile takes the
                // certificate from the file's signature, and wrapping it in X509Certificate2 gives
                // access to GetNameInfo and Thumbprint.
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                string cn = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? "";
                string issuer = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true) ?? "";

                bool cnOk = cn.Equals(ExpectedSignerCommonName, StringComparison.OrdinalIgnoreCase);
                // An issuer name containing the fragment anywhere, in any case, passes issOk. The
                // subject needs a whole-string match, so a subject with extra words fails cnOk and
                // yields WrongPublisher.
                bool issOk = issuer.IndexOf(ExpectedIssuerFragment, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!cnOk || !issOk)
                {
                    detail = $"unexpected signer cn='{cn}' issuer='{issuer}' thumbprint={cert.Thumbprint}";
                    return Result.WrongPublisher;
                }

                detail = $"signer='{cn}' issuer='{issuer}' thumbprint={cert.Thumbprint}";
                return Result.Valid;
            }
            catch (Exception ex)
            {
                detail = "signer read error: " + ex.Message;
                return Result.Error;
            }
        }

        private static uint VerifyTrust(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // The native struct holds only a pointer to the file info. The info is copied into
            // unmanaged memory that stays valid across both WinVerifyTrust calls and is freed in
            // the finally block.
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(fileInfo, pFileInfo, fDeleteOld: false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    // Whole-chain revocation check, restricted to cached URL retrieval so
                    // verification does not block on CRL/OCSP endpoints.
                    fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFileInfo,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = WTD_REVOCATION_CHECK_CHAIN | WTD_CACHE_ONLY_URL_RETRIEVAL,
                    dwUIContext = 0
                };

                var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // Runs with no window handle and no UI. This return value is the one Verify
                // inspects.
                uint result = WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);

                // Always close the state handle
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // Reuses the same data struct with only dwStateAction changed, so the close
                // releases the state that the verify call left in hWVTStateData. Its return value
                // is ignored.
                WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);

                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(pFileInfo);
            }
        }
    }
}
