using System;
using System.IO;
using System.Security.Cryptography;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common;
using TelvoVex.Licensing;
using Xunit;

namespace Braretro.Tests.Studio;

/// <summary>
/// The licence rules through LicenseManager and FeatureFlags. The tests sign their own
/// certificates with a key pair they make; only where a test's settings file names that key as the
/// product's key does a certificate verify.
/// </summary>
[Collection("CommonSettings")]
public class LicenceTests : IDisposable
{
    private readonly TempDirectory _dir = new TempDirectory();
    private readonly RSACryptoServiceProvider _key = new RSACryptoServiceProvider(1024);

    public void Dispose()
    {
        LicenseManager.SetLicenseCertificate(null, false);
        _key.Dispose();
        _dir.Dispose();
    }

    private string TestPublicKey => BitConverter.ToString(_key.ExportCspBlob(false)).Replace("-", "");

    /// <summary>Installs settings for the Braretro edition; publicKey null keeps the product's key.</summary>
    private void Settings(string publicKey, bool acceptAll = false)
    {
        var path = Path.Combine(_dir.TempPath, "settings.xml");
        File.WriteAllText(path, "<Settings><ProductCode>STUDIO</ProductCode><Edition>Braretro</Edition><RequiresLicense>true</RequiresLicense>" +
            (publicKey == null ? "" : "<PublicKey>" + publicKey + "</PublicKey>") +
            "<AcceptProductCodeALL>" + (acceptAll ? "true" : "false") + "</AcceptProductCodeALL></Settings>");
        new StudioSettings().Init(path);
    }

    private string Certificate(string product = "STUDIO", DateTime? expiration = null, bool trial = false, bool drmFree = false, string account = "alice", string licensee = "Acme")
    {
        string body = "<Licensee>" + licensee + "</Licensee><Account>" + account + "</Account><ProductCode>" + product + "</ProductCode>" +
            (expiration == null ? "" : "<Expiration>" + expiration.Value.ToString("yyyy-MM-dd") + "</Expiration>") +
            "<Trial>" + (trial ? "true" : "false") + "</Trial><DrmFree>" + (drmFree ? "true" : "false") + "</DrmFree>";
        var unsigned = LicenseCertificate.CreateLicenseCert_ClientSide();
        unsigned.ReadFromString("<License>" + body + "</License>");
        var signature = _key.SignData(unsigned.GetSignedData(), new SHA1CryptoServiceProvider());
        return "<License>" + body + "<Signature>" + Convert.ToBase64String(signature) + "</Signature></License>";
    }

    private static void Install(string xml)
    {
        var cert = LicenseCertificate.CreateLicenseCert_ClientSide();
        cert.ReadFromString(xml);
        LicenseManager.SetLicenseCertificate(cert, false);
    }

    private static void AssertRefused()
    {
        Assert.False(LicenseManager.IsPaid);
        Assert.False(LicenseManager.DrmFree);
        Assert.False(FeatureFlags.IsAllowedToBuildStandaloneExe());
        Assert.False(FeatureFlags.IsAllowedToBuildMsi());
        Assert.False(FeatureFlags.IsAllowedToConfigureTimebomb());
        Assert.Equal(ProjectTypeEnum.Component, FeatureFlags.TranslateProjectType(ProjectTypeEnum.Application));
    }

    [Fact]
    public void WithoutACertificateTheEditionBuildsNoExecutableMsiOrTimebomb()
    {
        Settings(TestPublicKey);
        LicenseManager.SetLicenseCertificate(null, false);

        AssertRefused();
        Assert.False(LicenseManager.HasLicenseCertificate());
        Assert.True(FeatureFlags.ShouldPromptForLicense());
        Assert.Equal(DateTime.MaxValue, LicenseManager.ExpirationDateOutputs);
    }

    [Fact]
    public void APaidCertificateThatVerifiesAgainstTheProductKeyAllowsEveryOutput()
    {
        Settings(TestPublicKey);
        // The licence dialog's path: the text is read, checked, then kept.
        var cert = LicenseCertificate.CreateLicenseCert_ClientSide();
        cert.ReadFromString(Certificate(drmFree: true));
        Assert.True(cert.IsValid(CommonSettings.ProductCode, CommonSettings.PublicKey, CommonSettings.AcceptProductCodeALL, CommonSettings.RequiresAccount));
        var shown = LicenseCertificate.CreateLicenseCert_ClientSide();
        shown.ReadFromString(cert.ToXmlString(System.Xml.Formatting.Indented, "Example"));
        LicenseManager.SetLicenseCertificate(shown, false);

        Assert.True(LicenseManager.IsPaid);
        Assert.True(LicenseManager.DrmFree);
        Assert.Equal("Acme", LicenseManager.LicenseeName);
        Assert.Equal("alice", LicenseManager.Account);
        Assert.True(FeatureFlags.IsAllowedToBuildStandaloneExe());
        Assert.True(FeatureFlags.IsAllowedToBuildMsi());
        Assert.True(FeatureFlags.IsAllowedToConfigureTimebomb());
        Assert.Equal(ProjectTypeEnum.Application, FeatureFlags.TranslateProjectType(ProjectTypeEnum.Application));
        Assert.Equal(TimebombConfig.NoTimebombDate, LicenseManager.MaxExpirationDate);
    }

    [Fact]
    public void ACertificateWhoseSignatureDoesNotVerifyIsRefused()
    {
        // Signed with the test's key, checked against the product's own key.
        Settings(null);
        Install(Certificate());
        AssertRefused();

        // Signed with the right key, then changed.
        Settings(TestPublicKey);
        Install(Certificate().Replace("<Licensee>Acme</Licensee>", "<Licensee>Other</Licensee>"));
        AssertRefused();
        Assert.Equal(string.Empty, LicenseManager.LicenseeName);
    }

    [Fact]
    public void TextThatIsNoLicenceLeavesTheDialogsCertificateEmptyAndInvalid()
    {
        Settings(TestPublicKey);
        // The licence dialog reads the entered text into its default certificate, then checks it.
        var cert = LicenseCertificate.CreateLicenseCert_ClientSide();
        foreach (var text in new[] { "not a licence", "<Other><Licensee>Acme</Licensee></Other>" })
        {
            cert.ReadFromString(Certificate());
            cert.ReadFromString(text);
            Assert.False(cert.IsValid(CommonSettings.ProductCode, CommonSettings.PublicKey, CommonSettings.AcceptProductCodeALL, CommonSettings.RequiresAccount));
            Assert.Equal(string.Empty, cert.Licensee);
        }
    }

    [Fact]
    public void AnExpiredCertificateIsRefused()
    {
        Settings(TestPublicKey);
        Install(Certificate(expiration: DateTime.UtcNow.AddDays(-2)));
        Assert.True(LicenseManager.IsExpired);
        AssertRefused();

        Install(Certificate(expiration: DateTime.UtcNow.AddDays(-2), trial: true));
        Assert.True(LicenseManager.IsTrial);
        AssertRefused();
        Assert.True(FeatureFlags.ShouldPromptForLicense());
    }

    [Fact]
    public void ACertificateForAnotherProductIsRefusedAndOneForAllOnlyWhereAllIsAccepted()
    {
        Settings(TestPublicKey);
        Install(Certificate(product: "OTHER"));
        AssertRefused();

        Install(Certificate(product: "ALL"));
        AssertRefused();
        Settings(TestPublicKey, acceptAll: true);
        Assert.True(LicenseManager.IsPaid);

        // The settings require an account by default.
        Install(Certificate(account: ""));
        AssertRefused();
    }

    [Fact]
    public void AnUnexpiredTrialBuildsExecutablesWithBrandingButNoMsiOrTimebomb()
    {
        Settings(TestPublicKey);
        var end = DateTime.UtcNow.Date.AddDays(10);
        Install(Certificate(expiration: end, trial: true, drmFree: true));

        Assert.True(LicenseManager.IsTrial);
        Assert.False(LicenseManager.IsPaid);
        Assert.False(LicenseManager.DrmFree);
        Assert.True(FeatureFlags.IsAllowedToBuildStandaloneExe());
        Assert.True(FeatureFlags.ForceShowBrandingOnOutputs());
        Assert.False(FeatureFlags.IsAllowedToBuildMsi());
        Assert.False(FeatureFlags.IsAllowedToConfigureTimebomb());
        Assert.Equal(end, LicenseManager.ExpirationDateOutputs);
        Assert.Equal(end, LicenseManager.MaxExpirationDate);
        Assert.StartsWith(AppSettings.ProductName + " ", CommonSettings.ProductNameFlavored);
    }
}
