/*
 * Tests licensing: UnityAgapi.Init reads the key from the Resources/License resource or takes it
 * as an argument, and the native check refuses any key here. An absent or empty key makes Init
 * return false instead of throwing. The tests also check reading a key from a given file and the
 * Version string.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Melreren;
using Xunit;

public class LicenseTests
{
    const string LicenseFile = "Resources/License.xml";

    static string LicenseXml(string key)
    {
        // The key is the text of the string element named melreren_sdk_license_key.
        return "<resources><string name=\"melreren_sdk_license_key\">" + key + "</string></resources>";
    }

    static void WithLicenseResource(string xml, Action check)
    {
        // The Resources folder is created for the check and deleted afterwards even if the check
        // fails. InitWithoutAKeyIsFalse depends on that folder being absent.
        Directory.CreateDirectory("Resources");
        File.WriteAllText(LicenseFile, xml);
        try { check(); }
        finally { Directory.Delete("Resources", true); }
    }

    [Fact]
    public void InitReadsTheKeyFromResourcesAndTheNativeCheckRefusesIt()
    {
        WithLicenseResource(LicenseXml("ANY-KEY"), () =>
        {
            var e = Assert.Throws<InvalidOperationException>(() => UnityAgapi.Init());
            Assert.Equal("License not authorized for this product.", e.Message);
        });
    }

    [Fact]
    public void InitWithoutAKeyIsFalse()
    {
        Assert.False(Directory.Exists("Resources"));
        Assert.False(UnityAgapi.Init());
        // An empty key counts as no key, so Init returns false rather than reaching the native
        // check.
        WithLicenseResource(LicenseXml(""), () => Assert.False(UnityAgapi.Init()));
    }

    [Fact]
    public void InitOfAKeyIsRefusedAsNotAuthorized()
    {
        var e = Assert.Throws<InvalidOperationException>(() => UnityAgapi.Init("ANY-KEY"));
        Assert.Equal("License not authorized for this product.", e.Message);
    }

    [Fact]
    public void GetLicenseFromSDCardGivesTheKeyOfAFileOrNull()
    {
        string path = System.IO.Path.GetTempFileName();
        File.WriteAllText(path, LicenseXml("CARD-KEY"));

        // An absent file and an empty path both give null rather than throwing.
        Assert.Equal("CARD-KEY", UnityAgapi.GetLicenseFromSDCard(path));
        Assert.Null(UnityAgapi.GetLicenseFromSDCard(path + ".absent"));
        Assert.Null(UnityAgapi.GetLicenseFromSDCard(""));
    }

    [Fact]
    public void VersionNamesTheNativeLibraryAndThePlugin()
    {
        // The plugin part of the string is matched exactly; the native part only has to be
        // non-empty.
        Assert.Matches(new Regex("^Native libs: .+ and Plugin: 2\\.6\\.1-21cf70c$"), Agapi.Instance.Version);
    }
}
