/*
 * Tests licence parsing and signature checking in LicenseHelpers, and the feature flags that
 * FeatureManager holds in shared static state. A licence that fails any check gives an error text
 * and leaves the features off.
 */
using System.Text;
using AudioVideoEditor.Services;
using Xunit;

namespace AudioVideoEditor.Tests;

/// <summary>
/// The "Features" collection keeps these tests from running alongside other tests that change
/// FeatureManager's static state.
/// </summary>
[Collection("Features")]
public class LicenceTests
{
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void NoLicenceFileMeansNotActivated()
    {
        // This passes only while the test machine has no licence file.
        Assert.False(LicenseHelpers.IsActivated());
    }

    [Fact]
    public void LicenceWithoutItsSignatureIsRefused()
    {
        Assert.False(LicenseHelpers.ValidateLicenseContent("{\"payload_b64\":\"e30=\"}", out var error));
        Assert.Equal("Missing fields in license", error);
    }

    [Fact]
    public void LicenceWithBadBase64IsRefused()
    {
        // Base64 that can't be decoded must be refused with its own error, before the signature is
        // ever checked.
        Assert.False(LicenseHelpers.ValidateLicenseContent("{\"payload_b64\":\"%%%\",\"sig_ed25519_b64\":\"AAAA\"}", out var error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.NotEqual("Invalid License Signature", error);
    }

    [Fact]
    public void LicenceWhoseSignatureDoesNotVerifyIsRefusedAndEnablesNothing()
    {
        FeatureManager.Reset();
        var payload = B64("{\"machine_id\":\"x\",\"features\":{\"trim\":true}}");
        // The signature has the right length of 64 bytes but doesn't match the payload, so only
        // the verification step can refuse it.
        var content = $"{{\"payload_b64\":\"{payload}\",\"sig_ed25519_b64\":\"{Convert.ToBase64String(new byte[64])}\"}}";

        Assert.False(LicenseHelpers.InitializeFeaturesFromPayload(content, out var error));
        Assert.Equal("Invalid License Signature", error);
        // A licence that fails verification must not half-initialise FeatureManager; the trim flag
        // in its payload stays off.
        Assert.False(FeatureManager.IsInitialized);
        Assert.False(FeatureManager.IsFeatureEnabled("trim"));
    }

    [Fact]
    public void FeatureFlags()
    {
        FeatureManager.Reset();
        Assert.False(FeatureManager.IsFeatureEnabled(FeatureManager.FEATURE_TRIM));
        // Before Initialize runs, a numeric feature gives its default, here 1.0.
        Assert.Equal(1.0, FeatureManager.GetNumericFeature(FeatureManager.FEATURE_PLAYBACK_SPEED));

        Assert.True(FeatureManager.Initialize("{\"features\":{\"trim\":true,\"segments\":false,\"playback_speed\":2}}"));

        Assert.True(FeatureManager.IsFeatureEnabled(FeatureManager.FEATURE_TRIM));
        Assert.False(FeatureManager.IsFeatureEnabled(FeatureManager.FEATURE_SEGMENTS));
        Assert.False(FeatureManager.IsFeatureEnabled(FeatureManager.FEATURE_SCREENSHOT));
        // The numeric value 2 doesn't count as enabled; only a true flag does.
        Assert.False(FeatureManager.IsFeatureEnabled(FeatureManager.FEATURE_PLAYBACK_SPEED));
        Assert.Equal(2.0, FeatureManager.GetNumericFeature(FeatureManager.FEATURE_PLAYBACK_SPEED, 0));
        // Resetting leaves the static state clean for the next test.
        FeatureManager.Reset();
    }
}
