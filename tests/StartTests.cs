// Loading the plug-in: its config file, its patches and the load line in the log.
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace JaldaTor.Tests;

public class StartTests
{
    // The config is bound to its file, every patch class applies and the load is logged.
    [Fact]
    public void AwakeBindsTheConfigAppliesThePatchesAndLogsTheLoad()
    {
        World.Reset();
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(World.Folder, "jaldator.cfg")));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("JaldaTor 0.5.1 loaded."));
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("Could not apply"));
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name).ToHashSet();
        Assert.Contains("SceneMotor", patched);
        Assert.Contains("PlayerManager", patched);
    }
}
