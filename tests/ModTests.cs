/*
 * Drives the mod through the same entry points the host uses, with shared static state for every
 * test. The static constructor loads the mod once in an empty temp folder and sends all console
 * output into one buffer, so assertions read the mod's log. Run fakes frames, and SetSwitches
 * rewrites the settings file and blocks until the watcher delivers them. Tests that change the
 * switches set them back to enabled, without debug messages, before they end.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using SharedModConfig;
using Xunit;
using static CollectionRangeMod.PlayerModelPatches;

// The mod keeps static state and patches once per process: one loaded mod for all tests, run in sequence.
public class ModTests
{
    /// <summary>
    /// Holds stdout and stderr alike, so "[ERROR]" lines from MelonLogger.Error land here too.
    /// </summary>
    static readonly StringWriter Log = new();
    static readonly MelonMod Mod;

    // Loads the mod as the host does, in a fresh working folder, before the first test.
    static ModTests()
    {
        // An empty folder means ModConfig.Initialize finds no settings file and writes the
        // defaults, which the first test reads back.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(TextWriter.Synchronized(Log));
        Console.SetError(Console.Out);
        var info = typeof(ModConfig).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        Mod.OnInitializeMelon();
    }

    // The watcher logs from its own thread, under the lock that Console.Out writes under.
    static string Logged()
    {
        lock (Console.Out) return Log.ToString();
    }

    static void Run(double seconds)
    {
        // Each pass is one frame that advances coroutine waits by 0.1 s, so Run(0.6) covers a
        // little over half a second.
        for (double t = 0; t < seconds; t += 0.1)
        {
            // Same order as the host loop: OnUpdate, then the coroutine step.
            Mod.OnUpdate();
            MelonCoroutines.Step(0.1f);
        }
    }

    static PlayerModelECS Spawn()
    {
        var player = new PlayerModelECS();
        player.Init();
        return player;
    }

    static void SetRadii(PlayerModelECS player, float pickup, float xp)
    {
        // Overwrites the stored values directly, standing for the game changing a radius after
        // spawn.
        player._entityManager.SetComponentData(player._entity, new PickupCollectorComponent { radius = pickup });
        player._entityManager.SetComponentData(player._entity, new XPCollectorComponent { radius = xp });
    }

    static (float, float) Radii(PlayerModelECS player) =>
        (player._entityManager.GetComponentData<PickupCollectorComponent>(player._entity).radius,
         player._entityManager.GetComponentData<XPCollectorComponent>(player._entity).radius);

    // Edits the settings file and waits, bounded, for the watcher to hand over the new switches.
    static void SetSwitches(bool enabled, bool debug)
    {
        using var arrived = new ManualResetEventSlim();
        Action<ConfigData> handler = config =>
        {
            // Only a reload with exactly the requested values counts; one that carries other
            // values, such as from an earlier edit, is ignored.
            if (config.CollectionRangeMod.Enabled == enabled && config.CollectionRangeMod.ShowDebugMessages == debug) arrived.Set();
        };
        ModConfig.OnConfigReloaded += handler;
        File.WriteAllText("UserData/SharedModConfig.json", JsonSerializer.Serialize(new ConfigData { CollectionRangeMod = { Enabled = enabled, ShowDebugMessages = debug } }));
        // Fails after ten seconds instead of hanging if no matching reload arrives.
        Assert.True(arrived.Wait(10000));
        // The handler must be gone before the using disposes arrived, since later reloads would
        // still call it.
        ModConfig.OnConfigReloaded -= handler;
    }

    [Fact]
    public void LoadWritesDefaultSettingsAndPatchesInit()
    {
        Assert.Contains("Collection Range Mod loaded successfully!", Logged());
        var written = JsonSerializer.Deserialize<ConfigData>(File.ReadAllText("UserData/SharedModConfig.json"))!.CollectionRangeMod;
        Assert.True(written.Enabled);
        Assert.False(written.ShowDebugMessages);
        // A single postfix shows Init was patched once, however many players spawn.
        Assert.Single(Harmony.GetPatchInfo(typeof(PlayerModelECS).GetMethod("Init"))!.Postfixes);
    }

    [Fact]
    public void SpawnWidensBothRadiiAfterHalfASecond()
    {
        var player = Spawn();
        Spawn(); // the one-second loop follows only the newest player
        Run(0.6);
        Assert.Equal((400f, 400f), Radii(player));
    }

    [Fact]
    public void RadiusOfZeroOrNearTargetIsLeftAlone()
    {
        var player = Spawn();
        // Zero, 399.5, 400.5 and -1 are each expected back unchanged after one direct call.
        SetRadii(player, 0f, 399.5f);
        ApplyCollectionRangeModification(player);
        Assert.Equal((0f, 399.5f), Radii(player));
        SetRadii(player, 400.5f, -1f);
        ApplyCollectionRangeModification(player);
        Assert.Equal((400.5f, -1f), Radii(player));
    }

    [Fact]
    public void LoopWidensADriftedRadiusOnlyWhileEnabled()
    {
        var player = Spawn();
        // Lets the spawn's delayed widening finish first, so the later 400 comes from the loop.
        Run(0.6);
        SetRadii(player, 5f, 5f);
        // 1.1 s gives the one-second loop at least one pass over the drifted 5.
        Run(1.1);
        Assert.Equal((400f, 400f), Radii(player));

        SetSwitches(false, false);
        Assert.Contains("Collection Range Mod config reloaded - Enabled: False, ShowDebugMessages: False", Logged());
        SetRadii(player, 5f, 5f);
        Run(1.1);
        // With the mod disabled, the drifted 5 stays through the same 1.1 s.
        Assert.Equal((5f, 5f), Radii(player));
        SetSwitches(true, false);
    }

    [Fact]
    public void DebugMessagesFollowTheSwitch()
    {
        SetSwitches(true, true);
        // Only text logged after this offset is checked, since the buffer keeps all earlier tests'
        // output.
        int start = Logged().Length;
        Spawn();
        Run(0.6);
        Assert.Contains("Set pickup radius from 2.00 to 400.00", Logged()[start..]);
        Assert.Contains("Set XP pickup radius from 2.00 to 400.00", Logged()[start..]);

        SetSwitches(true, false);
        start = Logged().Length;
        Spawn();
        Run(0.6);
        // "Set " begins both debug messages, so neither appeared.
        Assert.DoesNotContain("Set ", Logged()[start..]);
    }

    [Fact]
    public void BrokenFileKeepsThePreviousSettings()
    {
        SetSwitches(true, true);
        int start = Logged().Length;
        // Written directly, since this content never parses into the values SetSwitches waits for;
        // the error line is awaited instead.
        File.WriteAllText("UserData/SharedModConfig.json", "{ broken");
        Assert.True(SpinWait.SpinUntil(() => Logged()[start..].Contains("[ERROR]"), 10000));
        // Still true from the SetSwitches(true, true) above, as the failed read left Config as it
        // was.
        Assert.True(ModConfig.Config.CollectionRangeMod.ShowDebugMessages);
        SetSwitches(true, false);
    }
}
