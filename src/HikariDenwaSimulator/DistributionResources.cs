/*
 * Loads the simulator settings from appsettings.json in a folder, or from an embedded defaults
 * resource when that file is absent. It also copies bundled documents out of the assembly's
 * embedded resources into a folder. Both paths reach the resources through OpenResource, which
 * prepends the embedded-resource name prefix. Export checks every document before it writes any
 * file, so a name clash leaves the folder untouched.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace HikariDenwaSimulator;

internal static class DistributionResources
{
    private const string Prefix = "HikariDenwaSimulator.Distribution.";

    internal static SimulatorConfig LoadConfiguration(string directory) =>
        LoadConfiguration(directory, () => OpenResource("defaults.json"));

    /// <summary>
    /// The defaults factory is invoked only when appsettings.json does not exist. If it returns
    /// null, a FileNotFoundException naming the expected appsettings.json path is thrown.
    /// </summary>
    internal static SimulatorConfig LoadConfiguration(string directory, Func<Stream?> embeddedDefaults)
    {
        var configuration = Path.Combine(directory, "appsettings.json");
        using var stream = File.Exists(configuration)
            ? File.OpenRead(configuration)
            : embeddedDefaults() ?? throw new FileNotFoundException(
                "設定ファイルが見つかりません。", configuration);
        // Property names match case-insensitively. A JSON body of literal null deserializes to
        // null and is replaced with a fresh SimulatorConfig.
        return JsonSerializer.Deserialize<SimulatorConfig>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new SimulatorConfig();
    }

    /// <summary>同名があれば現場データを消さないよう途中で止める。</summary>
    internal static void ExportDocuments(string directory)
    {
        var documents = new[]
        {
            (Resource: "guide.txt", File: "使い方.txt"),
            (Resource: "license.txt", File: "spandsp-COPYING.txt"),
            (Resource: "defaults.json", File: "appsettings.example.json"),
        };
        // This first pass writes nothing. A missing resource or an existing target name aborts the
        // whole export before the folder is even created.
        foreach (var document in documents)
        {
            using var existing = OpenResource(document.Resource) ??
                throw new InvalidOperationException("資料の書き出しは現場配布版で利用できます。");
            if (File.Exists(Path.Combine(directory, document.File)))
            {
                throw new IOException("同名の資料があります。新しい空のフォルダーを指定してください。");
            }
        }

        Directory.CreateDirectory(directory);
        foreach (var document in documents)
        {
            // The first pass already confirmed that each resource exists, and the null-forgiving
            // operator relies on that.
            using var source = OpenResource(document.Resource)!;
            // CreateNew still throws if a same-named file appears between the check and this
            // write, so an existing file is never overwritten.
            using var destination = new FileStream(
                Path.Combine(directory, document.File), FileMode.CreateNew);
            source.CopyTo(destination);
        }
    }

    private static Stream? OpenResource(string name) =>
        typeof(DistributionResources).Assembly
            .GetManifestResourceStream(Prefix + name);
}
