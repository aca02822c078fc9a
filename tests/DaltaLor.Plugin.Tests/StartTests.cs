namespace DaltaLor.Plugin.Tests;

public sealed class StartTests : IDisposable
{
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void LoadsThePlugInAndSolvesAPlacedStation()
    {
        var output = _host.Run("""
            new {doc}
            place Geometry Station as g
            pump
            solve
            print g
            save
            """);
        Assert.Contains("plug-in: DaltaLor 2.40.2", output);
        Assert.Contains("component: Geometry Station (Geometry Station) DaltaLor/1 Start", output);
        Assert.Contains("Geometry Station (Sphere) message", output);
        var station = Directory.GetFiles(Path.Combine(_host.Project, "active/stations"), "station.md", SearchOption.AllDirectories);
        Assert.Single(station);
        Assert.True(File.Exists(_host.Document));
    }
}
