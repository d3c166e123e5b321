using PersonalAV.Core.Behavior;
using PersonalAV.Core.Models;

namespace PersonalAV.Core.Tests;

/// <summary>Each behaviour rule fires at its threshold and not one below.</summary>
public sealed class BehaviorMonitorTests
{
    [Fact]
    public void MassEnumerationFiresOnThe101stOpenIn30Seconds()
    {
        var monitor = new BehaviorMonitor();
        for (var i = 1; i <= 100; i++)
            Assert.Null(monitor.EvaluateMassEnumeration(9, "walker", $"C:\\f{i}"));

        var evt = monitor.EvaluateMassEnumeration(9, "walker", "C:\\f101");

        Assert.Equal((BehaviorRule.MassFileEnumeration, "C:\\f101"), (evt!.Rule, evt.FilePath));
        // Opens are counted per process.
        Assert.Null(monitor.EvaluateMassEnumeration(10, "other", "C:\\f1"));
    }

    [Fact]
    public void EgressBurstFiresOnThe11thUniqueIpIn60Seconds()
    {
        var monitor = new BehaviorMonitor();
        for (var i = 1; i <= 10; i++)
            Assert.Null(monitor.EvaluateEgressBurst(5, "beacon", $"203.0.113.{i}"));
        // A repeated IP is not a new one.
        Assert.Null(monitor.EvaluateEgressBurst(5, "beacon", "203.0.113.1"));

        var evt = monitor.EvaluateEgressBurst(5, "beacon", "203.0.113.11");

        Assert.Equal(BehaviorRule.NetworkEgressBurst, evt!.Rule);
        Assert.Equal(11, evt.RelatedIps!.Count);
    }

    [Fact]
    public async Task EgressBurstReportsOnlyTheAddressesOfTheLast60Seconds()
    {
        var monitor = new BehaviorMonitor();
        for (var i = 1; i <= 5; i++)
            monitor.EvaluateEgressBurst(5, "beacon", $"198.51.100.{i}");
        await Task.Delay(TimeSpan.FromSeconds(61));

        for (var i = 1; i <= 10; i++)
            Assert.Null(monitor.EvaluateEgressBurst(5, "beacon", $"203.0.113.{i}"));
        var evt = monitor.EvaluateEgressBurst(5, "beacon", "203.0.113.11");

        Assert.Equal(11, evt!.RelatedIps!.Count);
        Assert.DoesNotContain(evt.RelatedIps, ip => ip.StartsWith("198.51.100."));
    }

    [Theory]
    [InlineData(@"C:\Users\A\Downloads\setup.exe", false, true)]
    [InlineData(@"C:\Users\A\AppData\Local\x.exe", false, true)]
    [InlineData(@"C:\Users\A\Downloads\setup.exe", true, false)]
    [InlineData(@"C:\Program Files\App\app.exe", false, false)]
    public void UnsignedExecutionFiresForUnsignedBinariesFromSuspiciousFolders(string path, bool signed, bool fires)
    {
        var evt = new BehaviorMonitor().EvaluateUnsignedExecution(path, signed);

        Assert.Equal(fires, evt?.Rule == BehaviorRule.UnsignedBinaryExecution);
    }
}
