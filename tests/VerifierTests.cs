/*
 * Runs the core self-check and checks its exit codes and JSON report; reports go under a fixed
 * temp folder with unique names and are deleted afterwards.
 */
using System.Text.Json;
using FreeAppLock.App.Services;

namespace FreeAppLock.Tests;

public sealed class VerifierTests
{
    private static string QaRoot => Path.Combine(Path.GetTempPath(), "FreeAppLock.ProductQA");

    [Fact]
    public async Task CoreSelfCheckPassesAndWritesItsReport()
    {
        var report = Path.Combine(QaRoot, "core-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // Exit code 0 comes with a report whose Passed is true and whose seven results all
            // pass.
            Assert.Equal(0, await CoreIntegrationVerifier.RunAsync(report));

            using var document = JsonDocument.Parse(File.ReadAllText(report));
            var results = document.RootElement.GetProperty("Results").EnumerateArray().ToArray();
            Assert.True(document.RootElement.GetProperty("Passed").GetBoolean());
            Assert.Equal(7, results.Length);
            // A failing result's Detail becomes the assertion message.
            Assert.All(results, result => Assert.True(result.GetProperty("Passed").GetBoolean(), result.GetProperty("Detail").GetString()));
        }
        finally
        {
            File.Delete(report);
        }
    }

    [Fact]
    public async Task RefusedReportPathsGive64AndNoReport()
    {
        using var folder = new TestFolder();
        var outside = folder.Combine("report.json");
        Directory.CreateDirectory(QaRoot);
        var existing = Path.Combine(QaRoot, "existing-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(existing, "keep");
        try
        {
            // A path outside the QA folder, an existing report and a non-.json name each give 64,
            // write nothing and leave the existing file as it was.
            Assert.Equal(64, await CoreIntegrationVerifier.RunAsync(outside));
            Assert.Equal(64, await CoreIntegrationVerifier.RunAsync(existing));
            Assert.Equal(64, await CoreIntegrationVerifier.RunAsync(Path.Combine(QaRoot, "report.txt")));

            Assert.False(File.Exists(outside));
            Assert.Equal("keep", File.ReadAllText(existing));
        }
        finally
        {
            File.Delete(existing);
        }
    }
}
