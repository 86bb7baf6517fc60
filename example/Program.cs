// Does the host's part: loads the mod as MelonLoader does, spawns the player as the game does,
// and runs frames in real time for the seconds given as its argument.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Il2Cpp;
using MelonLoader;

var info = Assembly.Load("CollectionRangeMod").GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();

var player = new PlayerModelECS();
player.Init();

double seconds = args.Length > 0 ? double.Parse(args[0]) : 3;
var clock = Stopwatch.StartNew();
double last = 0;
while (last < seconds)
{
    Thread.Sleep(16);
    double now = clock.Elapsed.TotalSeconds;
    mod.OnUpdate();
    MelonCoroutines.Step((float)(now - last));
    last = now;
}

Console.WriteLine($"Pickup radius: {player._entityManager.GetComponentData<PickupCollectorComponent>(player._entity).radius:F2}");
Console.WriteLine($"XP pickup radius: {player._entityManager.GetComponentData<XPCollectorComponent>(player._entity).radius:F2}");
mod.OnDeinitializeMelon();
