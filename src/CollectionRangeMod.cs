/*
 * Widens the player's ground-item and XP collection radius to 400 units in a Unity ECS game, using
 * MelonLoader and Harmony. A Harmony postfix on PlayerModelECS.Init stores the player model in a
 * shared static field. After a half-second delay, it writes the new radius into the entity's
 * collector components. Once that field is set and the shared config is enabled, OnUpdate starts a
 * coroutine that reapplies the same change every second, so a radius changed back elsewhere is
 * overwritten again.
 */
using System;
using HarmonyLib;
using MelonLoader;
using Unity.Entities;
using Il2Cpp;
using UnityEngine;
using System.Collections;

[assembly: MelonInfo(typeof(CollectionRangeMod.CollectionRangeMod), "Collection Range Mod", "1.0.0", "evvilin")]

namespace CollectionRangeMod
{
    public class CollectionRangeMod : MelonMod
    {
        /// <summary>
        /// Set only by the Init postfix, and later Init calls replace it. The periodic coroutine
        /// reads this field on each pass, so it always works on the most recently initialised
        /// model.
        /// </summary>
        public static PlayerModelECS? currentPlayerModel;
        /// <summary>
        /// Never reset, so at most one periodic coroutine is started per session. If the config is
        /// later disabled, that coroutine keeps looping but skips its work.
        /// </summary>
        private static bool isPeriodicCheckActive = false;

        public override void OnInitializeMelon()
        {
            MelonLogger.Msg("Collection Range Mod loaded successfully!");
            
            // Initialize shared config
            SharedModConfig.ModConfig.Initialize();
            
            // Subscribe to config changes
            SharedModConfig.ModConfig.OnConfigReloaded += OnConfigReloaded;
            
            var harmony = new Harmony("com.evvilin.nimrods.collectionrangemod");
            // PatchAll applies the Harmony attributes in this assembly, which is how the
            // PlayerModelPatches postfix gets attached to Init.
            harmony.PatchAll();
        }

        public override void OnDeinitializeMelon()
        {
            SharedModConfig.ModConfig.OnConfigReloaded -= OnConfigReloaded;
        }

        /// <summary>
        /// Only logs the new flags. Every other method reads the config again each time it runs, so
        /// nothing has to be updated here.
        /// </summary>
        private static void OnConfigReloaded(SharedModConfig.ConfigData newConfig)
        {
            try
            {
                MelonLogger.Msg($"Collection Range Mod config reloaded - Enabled: {newConfig.CollectionRangeMod.Enabled}, ShowDebugMessages: {newConfig.CollectionRangeMod.ShowDebugMessages}");
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error($"Error handling config reload: {ex}");
            }
        }

        public override void OnUpdate()
        {
            try
            {
                // Start coroutines for periodic checks but don't run continuous logic
                if (currentPlayerModel != null && !isPeriodicCheckActive)
                {
                    // While disabled, nothing starts and the check repeats on the next frame, so
                    // enabling the mod later still starts the loop.
                    if (SharedModConfig.ModConfig.Config.CollectionRangeMod.Enabled)
                    {
                        MelonCoroutines.Start(PeriodicCheckCoroutine());
                        isPeriodicCheckActive = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error($"Error in OnUpdate: {ex}");
            }
        }
        private static IEnumerator PeriodicCheckCoroutine()
        {
            while (true)
            {
                // The wait comes before the first check, so the first reapplication happens one
                // second after the coroutine starts.
                yield return new WaitForSeconds(1.0f);
                
                try
                {
                    // The Entity.Null test skips a model whose entity has not been assigned yet.
                    if (SharedModConfig.ModConfig.Config.CollectionRangeMod.Enabled && 
                         currentPlayerModel != null && 
                         currentPlayerModel._entity != Entity.Null)
                    {
                        PlayerModelPatches.ApplyCollectionRangeModification(currentPlayerModel);
                    }
                }
                catch (System.Exception ex)
                {
                    MelonLogger.Error($"Error in periodic check: {ex}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(PlayerModelECS), nameof(PlayerModelECS.Init))]
    public static class PlayerModelPatches
    {
        [HarmonyPostfix]
        public static void ModifyPlayerPickupRadius(PlayerModelECS __instance)
        {
            try
            {
                // When disabled at Init, the model is not recorded, so the periodic loop cannot
                // start until a later Init runs while enabled.
                if (!SharedModConfig.ModConfig.Config.CollectionRangeMod.Enabled)
                {
                    return;
                }

                CollectionRangeMod.currentPlayerModel = __instance;

                // Start coroutine to wait for entity to be ready
                MelonCoroutines.Start(ModifyPickupRadiusCoroutine(__instance));
            }
            catch (System.Exception ex)
            {
                MelonLogger.Error($"Error in player model patch: {ex}");
            }
        }

        /// <summary>
        /// Makes a single attempt after the delay. If the entity is still null then, nothing is
        /// applied here and only the periodic loop can apply it later.
        /// </summary>
        private static IEnumerator ModifyPickupRadiusCoroutine(PlayerModelECS playerModel)
        {
            // Wait a bit for entity to be ready
            yield return new WaitForSeconds(0.5f);

            if (playerModel._entity != Entity.Null)
            {
                ApplyCollectionRangeModification(playerModel);
            }
        }
        public static void ApplyCollectionRangeModification(PlayerModelECS playerModel)
        {
            try
            {
                if (!SharedModConfig.ModConfig.Config.CollectionRangeMod.Enabled)
                {
                    return;
                }

                bool showDebugMessages = SharedModConfig.ModConfig.Config.CollectionRangeMod.ShowDebugMessages;

                // 1. Modify PickupCollectorComponent radius (items on ground)
                if (playerModel._entityManager.HasComponent<PickupCollectorComponent>(playerModel._entity))
                {
                    var pickupCollector = playerModel._entityManager.GetComponentData<PickupCollectorComponent>(playerModel._entity);
                    float originalRadius = pickupCollector.radius;

                    // Zero or negative radii are left alone, and values within 1 unit of 400 are
                    // skipped to avoid repeated writes and log lines. For example, 5 becomes 400,
                    // while 399.5 is untouched.
                    if (originalRadius > 0 && Math.Abs(originalRadius - 400f) > 1f)
                    {
                        pickupCollector.radius = 400f;
                        // The change is made on a local copy of the component, so it only takes
                        // effect once written back to the entity.
                        playerModel._entityManager.SetComponentData(playerModel._entity, pickupCollector);

                        if (showDebugMessages)
                        {
                            MelonLogger.Msg($"Set pickup radius from {originalRadius:F2} to {400f:F2}");
                        }
                    }
                }


                // 2. Modify XPCollectorComponent radius (XP orbs)
                if (playerModel._entityManager.HasComponent<XPCollectorComponent>(playerModel._entity))
                {
                    var xpCollector = playerModel._entityManager.GetComponentData<XPCollectorComponent>(playerModel._entity);
                    float originalXPRadius = xpCollector.radius;

                    // Uses the same rule as the ground pickup radius: positive values more than 1
                    // unit away from 400 are replaced.
                    if (originalXPRadius > 0 && Math.Abs(originalXPRadius - 400f) > 1f)
                    {
                        xpCollector.radius = 400f;
                        playerModel._entityManager.SetComponentData(playerModel._entity, xpCollector);

                        if (showDebugMessages)
                        {
                            MelonLogger.Msg($"Set XP pickup radius from {originalXPRadius:F2} to {400f:F2}");
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                // An exception stops the remaining steps for this call only, and the periodic loop
                // tries again a second later.
                MelonLogger.Error($"Error applying collection range modification: {ex}");
            }
        }
    }
}
