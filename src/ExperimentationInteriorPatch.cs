/*
 * Temporarily reweights interior selection on the Experimentation moon around
 * RoundManager.GenerateNewFloor. The prefix first checks the level and confirms that its interior
 * list holds ids 0, 1 and 4 exactly once each. It also checks that the manager's flow names for
 * those ids match expected keywords. Only then does it swap in a new weighted array and hand both
 * arrays to the finalizer through __state. The finalizer logs the interior the game picked and
 * puts the original array back, so the change lasts for one floor generation.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SyroNia
{
    /// <summary>
    /// Setter interiørvekter midlertidig på Experimentation. ID 0 = Facility/Factory,
    /// ID 1 = Mansion/Manor og ID 4 = Cave/Mineshaft i vanilla-levelene.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class ExperimentationInteriorPatch
    {
        private const int FactoryId = 0;
        private const int MansionId = 1;
        private const int MineshaftId = 4;

        /// <summary>
        /// Weights are relative to their sum of 400: Factory gets 200/400 = 50 %, and each 100
        /// gives 25 %, matching the info log in Prefix.
        /// </summary>
        private const int FactoryWeight = 200;
        private const int MansionWeight = 100;
        private const int MineshaftWeight = 100;

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Valmeno Interiors");

        /// <summary>
        /// Matches when either the asset name or the planet name contains the text, ignoring case.
        /// Null names become empty strings so IndexOf cannot throw, and a null level counts as no
        /// match.
        /// </summary>
        private static bool IsExperimentation(SelectableLevel level)
        {
            if (level == null) return false;

            string name = level.name ?? "";
            string planet = level.PlanetName ?? "";

            return name.IndexOf("Experimentation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   planet.IndexOf("Experimentation", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the flow asset name for an id, or an empty string in these cases: the manager,
        /// its list, the entry or its flow is missing, the id is out of range, or reading throws.
        /// Callers can then lowercase and search the result without null checks.
        /// </summary>
        private static string GetFlowName(RoundManager manager, int id)
        {
            try
            {
                if (manager == null || manager.dungeonFlowTypes == null || id < 0 ||
                    id >= manager.dungeonFlowTypes.Length)
                {
                    return "";
                }

                IndoorMapType type = manager.dungeonFlowTypes[id];
                if (type == null || type.dungeonFlow == null)
                {
                    return "";
                }

                return type.dungeonFlow.name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks by lowercase substring that the flow behind an id looks like the interior that id
        /// is assumed to be. An empty name, or any id other than the three constants, yields false
        /// and makes Prefix leave the weights alone.
        /// </summary>
        private static bool IsCorrectInterior(RoundManager manager, int id)
        {
            string flow = GetFlowName(manager, id).ToLowerInvariant();

            if (id == FactoryId)
            {
                return flow.Contains("factory") || flow.Contains("facility") || flow.Contains("level1flow");
            }

            if (id == MansionId)
            {
                return flow.Contains("mansion") || flow.Contains("manor") || flow.Contains("level2flow");
            }

            if (id == MineshaftId)
            {
                return flow.Contains("mine") || flow.Contains("cave") ||
                       flow.Contains("level3flow") || flow.Contains("level4flow");
            }

            return false;
        }

        /// <summary>
        /// Prioritet 0 gjør at denne prefiksen kjører sist.
        /// Vekten settes midlertidig før vanilla-utvelgelsen.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(RoundManager __instance, out InteriorState __state)
        {
            // A null state tells the finalizer there is nothing to log or restore, and every early
            // return below keeps it null.
            __state = null;

            try
            {
                if (__instance == null) return;

                SelectableLevel level = __instance.currentLevel;
                if (!IsExperimentation(level)) return;

                // The original array is never edited in place, so restoring it is just assigning
                // this reference back.
                IntWithRarity[] original = level.dungeonFlowTypes;
                if (original == null || original.Length == 0)
                {
                    Log.LogWarning("[VALMENO INTERIOR] Ingen interiørvalg funnet.");
                    return;
                }

                int factory = 0;
                int mansion = 0;
                int mineshaft = 0;
                int other = 0;

                foreach (IntWithRarity option in original)
                {
                    // A null entry counts as other, which blocks the change and ensures the
                    // rebuild loop never dereferences null.
                    if (option == null)
                    {
                        other++;
                        continue;
                    }

                    switch (option.id)
                    {
                        case FactoryId: factory++; break;
                        case MansionId: mansion++; break;
                        case MineshaftId: mineshaft++; break;
                        default: other++; break;
                    }
                }

                bool expectedMix =
                    factory == 1 &&
                    mansion == 1 &&
                    mineshaft == 1 &&
                    other == 0;

                // Any deviation, such as a second id 0 or an extra entry, makes the patch keep the
                // current weights rather than guess.
                if (!expectedMix)
                {
                    Log.LogWarning("[VALMENO INTERIOR] Uventet interiørutvalg på Experimentation. " +
                        "Factory=" + factory + ", Mansion=" + mansion +
                        ", Mineshaft=" + mineshaft + ", Andre=" + other +
                        ". Beholder eksisterende vekter.");
                    return;
                }

                // Level ids are used as indexes into the manager's flow list, so the names behind
                // them are checked as well.
                if (!IsCorrectInterior(__instance, FactoryId) ||
                    !IsCorrectInterior(__instance, MansionId) ||
                    !IsCorrectInterior(__instance, MineshaftId))
                {
                    Log.LogWarning("[VALMENO INTERIOR] Kunne ikke bekrefte vanilla-ID-ene. " +
                        "ID 0=" + GetFlowName(__instance, FactoryId) +
                        ", ID 1=" + GetFlowName(__instance, MansionId) +
                        ", ID 4=" + GetFlowName(__instance, MineshaftId) +
                        ". Endrer ikke fordelingen.");
                    return;
                }

                // New IntWithRarity objects keep the original entries untouched; id and ambience
                // override carry over and only the weight changes. The default weight of 0 is
                // never used, because the mix check allows no other ids.
                IntWithRarity[] modified = new IntWithRarity[original.Length];
                for (int i = 0; i < original.Length; i++)
                {
                    IntWithRarity option = original[i];
                    int weight = 0;

                    switch (option.id)
                    {
                        case FactoryId: weight = FactoryWeight; break;
                        case MansionId: weight = MansionWeight; break;
                        case MineshaftId: weight = MineshaftWeight; break;
                    }

                    modified[i] = new IntWithRarity(
                        option.id,
                        weight,
                        option.overrideLevelAmbience
                    );
                }

                // State is filled in just before the swap, so the catch below restores only once
                // that assignment is reachable.
                __state = new InteriorState
                {
                    Level = level,
                    Original = original,
                    Modified = modified
                };

                level.dungeonFlowTypes = modified;
                Log.LogInfo("[VALMENO INTERIOR] Experimentation: Factory 50 %, Mansion 25 %, Mineshaft 25 %. Vekter: 200 / 100 / 100.");
            }
            catch (Exception ex)
            {
                // If anything after the swap throws, the original array is put back and state
                // cleared, so the finalizer skips its work.
                if (__state?.Level != null && __state.Original != null)
                {
                    __state.Level.dungeonFlowTypes = __state.Original;
                }
                __state = null;
                Log.LogError("[VALMENO INTERIOR] Feil under oppsett. Standard interiørvalg beholdes. " + ex);
            }
        }

        /// <summary>
        /// Harmony runs a finalizer after the original method even when it throws. Returning
        /// __exception unchanged lets any error propagate as it would without the patch.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(
            Exception __exception,
            RoundManager __instance,
            InteriorState __state)
        {
            if (__state == null) return __exception;

            try
            {
                if (__instance != null && __instance.dungeonFlowTypes != null)
                {
                    // currentDungeonType is read as an index into the manager's flow list, the
                    // same way the ids were verified in Prefix.
                    int chosen = __instance.currentDungeonType;
                    string chosenName = GetFlowName(__instance, chosen);
                    Log.LogInfo("[VALMENO INTERIOR] Spillets valgte interiør: " +
                        chosenName + " (ID " + chosen + ").");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[VALMENO INTERIOR] Kunne ikke loggføre interiørvalget: " + ex.Message);
            }
            finally
            {
                // Restores only if the level still holds this patch's array by reference; if
                // something replaced it during generation, that array stays. Being in finally,
                // this also runs when logging fails.
                if (__state.Level != null &&
                    __state.Original != null &&
                    __state.Level.dungeonFlowTypes == __state.Modified)
                {
                    __state.Level.dungeonFlowTypes = __state.Original;
                    Log.LogInfo("[VALMENO INTERIOR] Opprinnelige interiørvekter gjenopprettet.");
                }
            }

            return __exception;
        }

        /// <summary>
        /// Carries the level and both arrays from Prefix to Finalizer for one call of
        /// GenerateNewFloor.
        /// </summary>
        private sealed class InteriorState
        {
            public SelectableLevel Level;
            public IntWithRarity[] Original;
            public IntWithRarity[] Modified;
        }
    }
}
