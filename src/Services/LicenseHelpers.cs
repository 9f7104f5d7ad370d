/*
 * Verifies signed license files and stores one that passes. A license is JSON whose payload_b64
 * holds base64 JSON and whose sig_ed25519_b64 holds an Ed25519 signature over those payload bytes
 * under an embedded public key. ValidateLicenseContent checks the signature, then expiry, then the
 * machine id, and only then hands the payload to FeatureManager. IsActivated and
 * SaveActivatedLicense both run that check, so each success also initializes features;
 * ExtractLicenseInfo reads the payload without any check.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Parameters;

namespace AudioVideoEditor.Services
{
    internal static class LicenseHelpers
    {
        private const string PublicKeyBase64 = "wkQj+lBeXafpy8pgaHIhdxeD3abPdI0ZOIN6HUdTnRE=";
        /// <summary>
        /// The license sits in the machine-wide application data folder, so one file serves every
        /// user of the computer.
        /// </summary>
        private static string LicenseDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor", "AV OTF");
        private static string LicensePath => Path.Combine(LicenseDirectory, "license.avotf");

        /// <summary>
        /// Returns the Windows MachineGuid from the registry, or the computer name when that value
        /// is missing, blank or unreadable; a payload's machine_id is compared against this.
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var guid = key?.GetValue("MachineGuid") as string;
                    return string.IsNullOrWhiteSpace(guid) ? Environment.MachineName : guid;
                }
            }
            catch { return Environment.MachineName; }
        }

        public static bool IsActivated()
        {
            try
            {
                // A missing file means not activated; a file that is present but invalid also
                // gives false, and any exception is swallowed.
                if (!File.Exists(LicensePath))
                    return false;

                var json = File.ReadAllText(LicensePath);
                return ValidateLicenseContent(json, out _);
            }
            catch { return false; }
        }

        public static bool ValidateLicenseContent(string content, out string? error)
        {
            error = null;
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;

                if (!root.TryGetProperty("payload_b64", out var payloadEl) || !root.TryGetProperty("sig_ed25519_b64", out var sigEl))
                {
                    error = "Missing fields in license";
                    return false;
                }

                // A JSON null in either field makes GetString return null and the base64 decode
                // throw, and the outer catch turns that into error text.
                var payloadBytes = Convert.FromBase64String(payloadEl.GetString()!);
                var sig = Convert.FromBase64String(sigEl.GetString()!);

                var pub = Convert.FromBase64String(PublicKeyBase64);

                var signer = new Ed25519Signer();
                // The signature is checked over the raw payload bytes, before they are decoded as
                // JSON text.
                signer.Init(forSigning: false, parameters: new Ed25519PublicKeyParameters(pub, 0));
                signer.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
                var verified = signer.VerifySignature(sig);

                if (!verified)
                {
                    error = "Invalid License Signature";
                    return false;
                }

                // Check expiration and machine ID in the payload
                var payloadJson = Encoding.UTF8.GetString(payloadBytes);
                using var payloadDoc = JsonDocument.Parse(payloadJson);
                var payloadRoot = payloadDoc.RootElement;

                if (payloadRoot.TryGetProperty("expires_utc", out var expEl))
                {
                    // expires_utc is Unix seconds and may be a number or a string, since ToString
                    // gives the raw value; zero, negative, missing or unparseable means no expiry.
                    // With expires 1000, a license checked at second 1000 is still valid, and at
                    // 1001 it has expired.
                    if (long.TryParse(expEl.ToString(), out var expiresUtc) && expiresUtc > 0)
                    {
                        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiresUtc)
                        {
                            error = "License expired.";
                            return false;
                        }
                    }
                }

                var machineId = payloadRoot.TryGetProperty("machine_id", out var midEl) ? midEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(machineId))
                {
                    error = "Missing machine id in license payload";
                    return false;
                }

                // This comparison comes before feature setup, so a payload for another computer
                // never reaches FeatureManager; case is ignored when the ids are compared.
                var currentId = GetMachineId();
                if (!string.Equals(currentId, machineId, StringComparison.OrdinalIgnoreCase))
                {
                    error = "License not valid for this machine";
                    return false;
                }

                // Initialize features from the payload
                if (!FeatureManager.Initialize(Encoding.UTF8.GetString(payloadBytes)))
                {
                    error = "Failed to initialize features";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool InitializeFeaturesFromPayload(string content, out string? error)
        {
            error = null;
            try
            {
                // Verifies signature, expiry and machine id before initializing features
                return ValidateLicenseContent(content, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool SaveActivatedLicense(string content, out string? error)
        {
            error = null;
            try
            {
                // First, initialize features from the payload
                if (!InitializeFeaturesFromPayload(content, out string? initError))
                {
                    error = initError ?? "Failed to initialize features";
                    return false;
                }
                
                // The file is written only after the content has validated, so a rejected license
                // never replaces a stored one; CreateDirectory does nothing if the folder already
                // exists.
                Directory.CreateDirectory(LicenseDirectory);
                File.WriteAllText(LicensePath, content);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool ExtractLicenseInfo(string content, out string? licenseType, out long expiresUtc)
        {
            // The defaults mean callers see null and 0 for absent fields, and the method still
            // returns true in that case. It returns false only when the JSON, the base64 or the
            // payload cannot be read, or when license_type is not a string.
            licenseType = null;
            expiresUtc = 0;
            try
            {
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                
                if (!root.TryGetProperty("payload_b64", out var payloadEl))
                    return false;
                
                var payloadBytes = Convert.FromBase64String(payloadEl.GetString()!);
                using var payloadDoc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));
                var payloadRoot = payloadDoc.RootElement;
                
                licenseType = payloadRoot.TryGetProperty("license_type", out var ltEl) ? ltEl.GetString() : null;
                if (payloadRoot.TryGetProperty("expires_utc", out var expEl))
                {
                    // A failed parse leaves expiresUtc at 0, because TryParse writes 0 on failure.
                    long.TryParse(expEl.ToString(), out expiresUtc);
                }
                
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
