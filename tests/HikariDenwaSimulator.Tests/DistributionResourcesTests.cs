using System.Text;

namespace HikariDenwaSimulator.Tests;

/// <summary>appsettings.json beside the program over the embedded defaults, and the document export.</summary>
public sealed class DistributionResourcesTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "hds-" + Guid.NewGuid().ToString("N"));

    public DistributionResourcesTests() => Directory.CreateDirectory(_directory);

    public void Dispose() => Directory.Delete(_directory, true);

    private static Stream Json(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Theory]
    [InlineData("{\"listenport\": 5070, \"DHCPSIPDOMAIN\": \"beside\"}", 5070, "beside")]
    [InlineData(null, 5080, "embedded")]
    [InlineData("null", 5060, "")]
    public void FileBesideWinsOverEmbeddedDefaults(string? beside, int port, string domain)
    {
        if (beside is not null) File.WriteAllText(Path.Combine(_directory, "appsettings.json"), beside);

        var config = DistributionResources.LoadConfiguration(_directory,
            () => Json("{\"ListenPort\": 5080, \"DhcpSipDomain\": \"embedded\"}"));

        Assert.Equal(port, config.ListenPort);
        Assert.Equal(domain, config.DhcpSipDomain);
    }

    [Fact]
    public void NeitherFileNorDefaultsNamesTheExpectedPath()
    {
        var error = Assert.Throws<FileNotFoundException>(() => DistributionResources.LoadConfiguration(_directory, () => null));
        Assert.Equal(Path.Combine(_directory, "appsettings.json"), error.FileName);
    }

    [Fact]
    public void ExportWritesTheThreeDocumentsIntoANewFolder()
    {
        var target = Path.Combine(_directory, "docs", "new");

        DistributionResources.ExportDocuments(target);

        Assert.Equal(3, Directory.GetFiles(target).Length);
        foreach (var (resource, file) in new[] { ("guide.txt", "使い方.txt"), ("license.txt", "spandsp-COPYING.txt"), ("defaults.json", "appsettings.example.json") })
        {
            using var embedded = typeof(DistributionResources).Assembly.GetManifestResourceStream("HikariDenwaSimulator.Distribution." + resource)!;
            var expected = new MemoryStream();
            embedded.CopyTo(expected);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(target, file)));
        }
    }

    [Fact]
    public void ExportRefusesAFolderHoldingOneDocumentAndWritesNone()
    {
        var kept = Path.Combine(_directory, "appsettings.example.json");
        File.WriteAllText(kept, "site data");

        Assert.Throws<IOException>(() => DistributionResources.ExportDocuments(_directory));

        Assert.Equal(new[] { kept }, Directory.GetFiles(_directory));
        Assert.Equal("site data", File.ReadAllText(kept));
    }
}
