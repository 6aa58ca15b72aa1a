/*
 * Adds a set of custom scrap items to the game and skews level spawn tables toward them. Awake
 * loads every model from an AssetBundle and installs Harmony patches. When
 * GameNetworkManager.Start runs, RegisterEarly clones a template networked item for each table
 * entry, swaps in the model, sizes a box collider and registers the item through LethalLib. Around
 * each RoundManager.SpawnScrapInLevel call on the server, ApplyScrapDistribution first rewrites
 * the current level's table so these items hold about 80% of the total weight, and a coroutine
 * afterwards reactivates spawned copies and logs counts. The shared Scrap objects carry state
 * across these steps (Model from Awake, then Prefab and Item from RegisterScrap), and the
 * registered flag gates every step after registration.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace SyroNia
{
    /// <summary>
    /// The GUID here is reused as the Harmony ID in Awake. HardDependency makes BepInEx refuse to
    /// load this plugin when LethalLib is absent.
    /// </summary>
    [BepInPlugin("no.valmeno.scrappack", "SyroNia", "1.0.5")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static Harmony patch classes reach the plugin
        /// only through this field and do nothing while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Becomes true only when every entry in scraps registered successfully. While it is false,
        /// ApplyScrapDistribution and ActivateNaturalScrap return at once, so a partial
        /// registration never changes the spawn tables.
        /// </summary>
        private bool registered;
        private int generationCount;
        private int activatedCount;

        /// <summary>
        /// The margin is added on both sides of each collider axis, so every axis grows by 0.09
        /// before the per-axis minimums apply. A painting scaled to 1.5 m tall gets a collider 1.59
        /// m high.
        /// </summary>
        private const float PickupMargin = 0.045f;

        // Valmeno skal få 80 % av scrap-en.
        // Vanlig/annen scrap får 20 %.
        private const float ValmenoShare = 0.80f;

        private const bool Test5OnlyNewItems = false;
        private const bool TestOnlyTrollsparkIPA = false;
        private const bool TestOnlyNewBottlesAndPlates = false;

        private static bool IsTest5Item(Scrap scrap)
        {
            if (scrap == null) return false;
            return scrap.Name == "RBK Banner"
                || scrap.Name == "LSK Banner"
                || scrap.Name == "VIF Banner"
                || scrap.Name == "Roasted Pig";
        }

        /// <summary>
        /// Static item table. Rarity is the base weight given to LethalLib, and
        /// ApplyScrapDistribution also uses it as each item's relative share. TargetHeight means
        /// something different in each sizing branch: mesh height for IsPainting, longest axis for
        /// UseFullBounds, renderer longest edge for paths under Assets/CarKeys/, and renderer
        /// height otherwise. List order matters, because the distribution loop gives the last entry
        /// the leftover weight.
        /// </summary>
        private readonly List<Scrap> scraps = new List<Scrap>
        {
            new Scrap {
                // Name becomes the item name and the scan header. FindScrap matches spawned
                // objects by item name, so two entries sharing a Name could not be told apart.
                Name="Dahls Pils",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_DahlsCan.prefab",
                MinValue=15,MaxValue=45,Rarity=25,TargetHeight=0.175f
            },
            new Scrap {
                Name="Ringnes Brun",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_RingnesBrun.prefab",
                MinValue=5,MaxValue=15,Rarity=18,TargetHeight=0.175f
            },
            new Scrap {
                Name="Aass Pilsner",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_AassPilsner.prefab",
                MinValue=20,MaxValue=40,Rarity=20,TargetHeight=0.175f
            },
            new Scrap {
                Name="Grans Bare",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_GransBare.prefab",
                MinValue=5,MaxValue=20,Rarity=25,TargetHeight=0.175f
            },
            new Scrap {
                Name="Norrlands Guld",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_NorrlandsGuld.prefab",
                MinValue=30,MaxValue=60,Rarity=15,TargetHeight=0.175f
            },
            new Scrap {
                Name="Ringnes Platinum",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_RingnesPlatinum.prefab",
                MinValue=60,MaxValue=100,Rarity=6,TargetHeight=0.175f
            },
            new Scrap {
                Name="Grans Tropisk IPA",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_GransTropiskIPA.prefab",
                MinValue=100,MaxValue=160,Rarity=2,TargetHeight=0.175f
            },
            new Scrap {
                Name="Heineken Original",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_Heineken.prefab",
                MinValue=20,MaxValue=50,Rarity=20,TargetHeight=0.175f
            },
            new Scrap {
                Name="Hansa IPA Extra",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_HansaIPAExtra.prefab",
                MinValue=150,MaxValue=250,Rarity=2,TargetHeight=0.175f
            },
            new Scrap {
                Name="Aass Halling",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_AassHalling.prefab",
                MinValue=35,MaxValue=70,Rarity=12,TargetHeight=0.175f
            },

            new Scrap {
                Name="Pepsi Max",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_PepsiMax.prefab",
                MinValue=1,MaxValue=1,Rarity=12,TargetHeight=0.175f
            },
            new Scrap {
                Name="Tuborg Pint",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_TuborgPint.prefab",
                MinValue=12,MaxValue=35,Rarity=15,TargetHeight=0.175f
            },
            new Scrap {
                Name="Monster Energy",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_MonsterEnergy.prefab",
                MinValue=10,MaxValue=30,Rarity=17,TargetHeight=0.175f
            },
            new Scrap {
                Name="Battery",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_Battery.prefab",
                MinValue=10,MaxValue=30,Rarity=17,TargetHeight=0.175f
            },


            new Scrap {
                Name="Mariestads Export",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_MariestadsExport.prefab",
                MinValue=20,MaxValue=50,Rarity=13,TargetHeight=0.175f
            },
            new Scrap {
                Name="Mack Isbjørn",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_MackIsbjørn.prefab",
                MinValue=15,MaxValue=45,Rarity=15,TargetHeight=0.175f
            },
            new Scrap {
                Name="Frydenlund Fatøl",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_FrydenlundFatol.prefab",
                MinValue=15,MaxValue=35,Rarity=16,TargetHeight=0.175f
            },
            new Scrap {
                Name="Austmann Pilsner",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_AustmannPils.prefab",
                MinValue=20,MaxValue=55,Rarity=13,TargetHeight=0.175f
            },
            new Scrap {
                Name="Norrlands Djup",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_NorrlandsDjup.prefab",
                MinValue=25,MaxValue=65,Rarity=10,TargetHeight=0.175f
            },
            new Scrap {
                Name="Frydenlund Juicy IPA",
                AssetPath="Assets/BeerCans/Prefabs/Valmeno_JuicyIPA.prefab",
                MinValue=40,MaxValue=85,Rarity=8,TargetHeight=0.175f
            },
            new Scrap {
                Name="Mystery Ball 1",
                AssetPath="Assets/FaceBalls/Prefabs/Valmeno_FaceBall01.prefab",
                MinValue=20,MaxValue=60,Rarity=14,TargetHeight=0.50f
            },
            new Scrap {
                Name="Mystery Ball 2",
                AssetPath="Assets/FaceBalls/Prefabs/Valmeno_FaceBall02.prefab",
                MinValue=20,MaxValue=60,Rarity=14,TargetHeight=0.50f
            },
            new Scrap {
                Name="Mystery Ball 3",
                AssetPath="Assets/FaceBalls/Prefabs/Valmeno_FaceBall03.prefab",
                MinValue=20,MaxValue=60,Rarity=14,TargetHeight=0.50f
            },
            new Scrap {
                Name="Mystery Ball 4",
                AssetPath="Assets/FaceBalls/Prefabs/Valmeno_FaceBall04.prefab",
                MinValue=20,MaxValue=60,Rarity=14,TargetHeight=0.50f
            },
            new Scrap {
                Name="Nissan Maxima V6 Key",
                AssetPath="Assets/CarKeys/Prefabs/Valmeno_NissanMaximaV6.prefab",
                MinValue=170,MaxValue=250,Rarity=5,TargetHeight=0.16f
            },
            new Scrap {
                Name="Mustang Ecoboost Key",
                AssetPath="Assets/CarKeys/Prefabs/Valmeno_MustangEcoboost.prefab",
                MinValue=65,MaxValue=110,Rarity=5,TargetHeight=0.16f
            },
            new Scrap {
                Name="KIA Ceed Key",
                AssetPath="Assets/CarKeys/Prefabs/Valmeno_KIACeed.prefab",
                MinValue=10,MaxValue=30,Rarity=18,TargetHeight=0.16f
            },
            new Scrap {
                Name="MG EV Key",
                AssetPath="Assets/CarKeys/Prefabs/Valmeno_MGEV.prefab",
                MinValue=10,MaxValue=30,Rarity=18,TargetHeight=0.16f
            },
            new Scrap {
                Name="Mr B Portrait",
                AssetPath="Assets/Paintings/Prefabs/MrB_Painting.prefab",
                MinValue=40,MaxValue=90,Rarity=20,TargetHeight=1.50f,IsPainting=true
            },
            new Scrap {
                Name="Mr F Portrait",
                AssetPath="Assets/Paintings/Prefabs/MrF_Painting.prefab",
                MinValue=60,MaxValue=120,Rarity=12,TargetHeight=1.50f,IsPainting=true
            },
            new Scrap {
                Name="Mr Z Portrait",
                AssetPath="Assets/Paintings/Prefabs/MrZ_Painting.prefab",
                MinValue=80,MaxValue=150,Rarity=12,TargetHeight=1.50f,IsPainting=true
            },
            new Scrap {
                Name="Mr K Portrait",
                AssetPath="Assets/Paintings/Prefabs/MrK_Painting.prefab",
                MinValue=100,MaxValue=180,Rarity=20,TargetHeight=1.50f,IsPainting=true
            },
            new Scrap {
                Name="TheKing",
                AssetPath="Assets/Paintings/Prefabs/TheKing.prefab",
                MinValue=120,MaxValue=200,Rarity=15,TargetHeight=1.50f,IsPainting=true
            },
            new Scrap {
                Name="Engelsvatnet-hytta",
                AssetPath="Assets/Paintings/Prefabs/Valmeno_EngelsvatnetHytte.prefab",
                MinValue=250,MaxValue=450,Rarity=5,TargetHeight=1.50f,IsPainting=true
            },
           
            new Scrap {
                Name="RBK Banner",
                AssetPath="Assets/FootballBanners/Prefabs/Valmeno_RBKBanner.prefab",
                MinValue=40,MaxValue=80,Rarity=25,TargetHeight=0.60f,IsPainting=true
            },
            new Scrap {
                Name="LSK Banner",
                AssetPath="Assets/FootballBanners/Prefabs/Valmeno_LSKBanner.prefab",
                MinValue=10,MaxValue=30,Rarity=25,TargetHeight=0.60f,IsPainting=true
            },
            new Scrap {
                Name="VIF Banner",
                AssetPath="Assets/FootballBanners/Prefabs/Valmeno_VIFBanner.prefab",
                MinValue=10,MaxValue=30,Rarity=25,TargetHeight=0.60f,IsPainting=true
            },
            new Scrap {
                Name="Roasted Pig",
                AssetPath="Assets/RoastedPig/Prefabs/Valmeno_RoastedPig.prefab",
                MinValue=250,MaxValue=450,Rarity=8,TargetHeight=0.90f,
                UseFullBounds=true
            },
            new Scrap {
                Name="Trollspark IPA",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_TrollsparkIPA.prefab",
                MinValue=38,MaxValue=74,Rarity=100,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Bryggolfs Jul",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_BryggolfsJul.prefab",
                MinValue=38,MaxValue=74,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Duvel",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_Duvel.prefab",
                MinValue=40,MaxValue=80,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Grønn Gajol",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_GronnGajol.prefab",
                MinValue=45,MaxValue=90,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Tyrkisk Peber",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_TyrkiskPeber.prefab",
                MinValue=45,MaxValue=90,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Chili Klaus Habanero Shot",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_ChiliKlaus.prefab",
                MinValue=60,MaxValue=120,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Gul Hooch",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_GulHooch.prefab",
                MinValue=30,MaxValue=65,Rarity=15,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="Clausthaler",
                AssetPath="Assets/Bottles/Prefabs/Valmeno_Clausthaler.prefab",
                MinValue=1,MaxValue=1,Rarity=18,TargetHeight=0.345f,IsPainting=true
            },
            new Scrap {
                Name="ON FIRE Plate",
                AssetPath="Assets/LicensePlates/Prefabs/Valmeno_OnFirePlate.prefab",
                MinValue=35,MaxValue=85,Rarity=15,TargetHeight=0.165f,IsPainting=true
            },
            new Scrap {
                Name="HIMSELF Plate",
                AssetPath="Assets/LicensePlates/Prefabs/Valmeno_HimselfPlate.prefab",
                MinValue=35,MaxValue=85,Rarity=15,TargetHeight=0.165f,IsPainting=true
            },
            new Scrap {
                Name="JA JEG Plate",
                AssetPath="Assets/LicensePlates/Prefabs/Valmeno_JaJegPlate.prefab",
                MinValue=35,MaxValue=85,Rarity=15,TargetHeight=0.165f,IsPainting=true
            },
            new Scrap {
                Name="JOA MEN Plate",
                AssetPath="Assets/LicensePlates/Prefabs/Valmeno_JoaMenPlate.prefab",
                MinValue=35,MaxValue=85,Rarity=15,TargetHeight=0.165f,IsPainting=true
            }

        };

        /// <summary>
        /// Holds one table entry. The three fields at the end start null and are filled at runtime:
        /// Model in Awake, then Prefab and Item in RegisterScrap. Any loop that finds Item still
        /// null skips the entry.
        /// </summary>
        private class Scrap
        {
            /// <summary>
            /// With spaces removed, it also builds the names of the network prefab, the visual
            /// child and the Item copy.
            /// </summary>
            public string Name;
            public string AssetPath;
            public int MinValue;
            public int MaxValue;
            public int Rarity;
            /// <summary>
            /// Target size in metres for the sizing branch chosen by the flags and the asset path.
            /// </summary>
            public float TargetHeight;
            /// <summary>
            /// Besides choosing the mesh-bounds sizing path, it gives the item a Rigidbody mass of
            /// 0.5 instead of 0.05 and a weight of 1.1 instead of 1.
            /// </summary>
            public bool IsPainting;
            /// <summary>
            /// Takes precedence over IsPainting in RegisterScrap. It scales by the longest axis and
            /// adds ValmenoPigRuntimeScale to the prefab.
            /// </summary>
            public bool UseFullBounds;

            /// <summary>
            /// The bundle asset itself. It is only ever instantiated as a child of the network
            /// prefab and never changed.
            /// </summary>
            public GameObject Model;
            /// <summary>
            /// The registered network clone. ActivateNaturalScrap skips this object so that it
            /// touches only spawned copies.
            /// </summary>
            public GameObject Prefab;
            /// <summary>
            /// The Item copy made from the template. FindScrap compares against it, and it is the
            /// object placed in spawn tables.
            /// </summary>
            public Item Item;
        }

        /// <summary>
        /// Tries two bundle locations and keeps the first that loads. With no bundle it returns
        /// before patching, so no registration or distribution can ever happen. A model missing
        /// from the bundle is only logged here, but RegisterEarly later skips that entry, which
        /// leaves registered false.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            // Info.Location is the path of the plugin assembly, so both candidates are resolved
            // relative to the folder the DLL sits in.
            string pluginFolder =
                Path.GetDirectoryName(Info.Location);

            // The order sets priority: the plugin folder root is tried before its Assets
            // subfolder.
            string[] bundlePaths =
            {
                Path.Combine(
                    pluginFolder,
                    "valmenoscrap"
                ),

                Path.Combine(
                    pluginFolder,
                    "Assets",
                    "valmenoscrap"
                )
            };

            AssetBundle bundle = null;

            foreach (string bundlePath in bundlePaths)
            {
                // A missing file is logged and skipped without trying to load it.
                if (!File.Exists(bundlePath))
                {
                    Logger.LogInfo(
                        "[VALMENO] Ingen AssetBundle på: "
                        + bundlePath
                    );

                    continue;
                }

                // LoadFromFile can fail by throwing or by returning null. Both leave bundle null,
                // so the loop goes on to the next path.
                try
                {
                    Logger.LogInfo(
                        "[VALMENO] Forsøker AssetBundle: "
                        + bundlePath
                    );

                    bundle =
                        AssetBundle.LoadFromFile(
                            bundlePath
                        );
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                        "[VALMENO] Feil ved lasting fra "
                        + bundlePath
                        + ": "
                        + ex
                    );
                }

                // Stops at the first bundle that loads, so a second copy at the later path is
                // never opened.
                if (bundle != null)
                {
                    Logger.LogInfo(
                        "[VALMENO] AssetBundle lastet fra: "
                        + bundlePath
                    );

                    break;
                }
            }

            // Both candidates failed. The joined list in the log shows exactly which paths were
            // checked.
            if (bundle == null)
            {
                Logger.LogError(
                    "[VALMENO] Ingen gyldig AssetBundle funnet. Sjekket: "
                    + string.Join(
                        " ; ",
                        bundlePaths
                    )
                );

                return;
            }


            // Each entry's Model is looked up by its full asset path inside the bundle. A null
            // result stays null and makes RegisterEarly skip that entry.
            foreach (Scrap scrap in scraps)
            {
                scrap.Model =
                    bundle.LoadAsset<GameObject>(scrap.AssetPath);

                if (scrap.Model == null)
                    Logger.LogError("[VALMENO] Mangler prefab: " + scrap.AssetPath);
                else
                    Logger.LogInfo("[VALMENO] Modell lastet: " + scrap.Name);
            }

            // Patching happens after the models load, so the GameNetworkManager.Start prefix
            // already sees every Model that could be found.
            try
            {
                harmony = new Harmony("no.valmeno.scrappack");
                harmony.PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("[VALMENO] Harmony aktiv.");
            }
            catch (Exception ex)
            {
                Logger.LogError("[VALMENO] Harmony-feil: " + ex);
            }
        }

        /// <summary>
        /// Kept so that OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Instance is cleared only if it still points here, so an older instance being destroyed
        /// cannot clear a newer one.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null)
                harmony.UnpatchSelf();

            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Runs before GameNetworkManager.Start, so the cloned prefabs are added to the network
        /// prefab list before a network session can begin.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        private static class EarlyNetworkRegistrationPatch
        {
            [HarmonyPrefix]
            private static void Prefix(GameNetworkManager __instance)
            {
                if (Instance != null)
                    Instance.RegisterEarly(__instance);
            }
        }

        /// <summary>
        /// The prefix rewrites the level table before the game draws items from it. The postfix
        /// starts the delayed pass that inspects what actually spawned.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
        private static class ScrapGenerationPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                if (Instance != null)
                    Instance.ApplyScrapDistribution();
            }

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (Instance != null)
                    Instance.ActivateAfterGeneration();
            }
        }

        /// <summary>
        /// Finds a template item, first among the NetworkManager's registered prefabs and then
        /// among all loaded Item objects, and clones it once per entry. It runs its body only until
        /// a run registers every entry. Any exception is logged and leaves registered false.
        /// </summary>
        private void RegisterEarly(GameNetworkManager gameManager)
        {
            if (registered)
                return;

            try
            {
                NetworkManager networkManager =
                    gameManager.GetComponent<NetworkManager>();

                // Without the prefab list there is nowhere to look for the template, so the method
                // stops before cloning anything.
                if (
                    networkManager == null
                    || networkManager.NetworkConfig == null
                    || networkManager.NetworkConfig.Prefabs == null
                )
                {
                    Logger.LogError("[VALMENO NET] Fant ingen nettverks-prefabliste ved oppstart. Ingen scrap registreres.");
                    return;
                }

                Item template = null;

                // The first search looks only at prefabs carrying a PhysicsProp whose item name
                // matches the template name, compared without regard to case.
                foreach (NetworkPrefab networkPrefab in networkManager.NetworkConfig.Prefabs.Prefabs)
                {
                    if (networkPrefab == null || networkPrefab.Prefab == null)
                        continue;

                    PhysicsProp prop = networkPrefab.Prefab.GetComponent<PhysicsProp>();

                    if (prop == null || prop.itemProperties == null)
                        continue;

                    if (
                        string.Equals(
                            prop.itemProperties.itemName,
                            "Big bolt",
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                    {
                        template = prop.itemProperties;
                        break;
                    }
                }

                // The fallback includes Item assets not placed in any scene, because
                // Resources.FindObjectsOfTypeAll returns loaded assets as well. It also requires a
                // spawnPrefab, since that prefab is what gets cloned.
                if (template == null)
                {
                    foreach (Item item in Resources.FindObjectsOfTypeAll<Item>())
                    {
                        if (
                            item != null
                            && item.spawnPrefab != null
                            && string.Equals(
                                item.itemName,
                                "Big bolt",
                                StringComparison.OrdinalIgnoreCase
                            )
                        )
                        {
                            template = item;
                            break;
                        }
                    }
                }

                // The first search does not check spawnPrefab, so it is checked here for both
                // search paths.
                if (template == null || template.spawnPrefab == null)
                {
                    Logger.LogError(
                        "[VALMENO NET] Fant ikke Big bolt før nettverket starter. Modden vil ikke registrere usikre scrap-prefabs."
                    );

                    return;
                }

                int registeredCount = 0;

                foreach (Scrap scrap in scraps)
                {
                    if (scrap.Model == null)
                    {
                        Logger.LogError("[VALMENO NET] Mangler modell: " + scrap.Name);
                        continue;
                    }

                    // Each entry has its own try, so one failing entry does not stop the rest. A
                    // failure still leaves registeredCount short.
                    try
                    {
                        if (RegisterScrap(scrap, template))
                            registeredCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            "[VALMENO NET] Kunne ikke registrere "
                            + scrap.Name
                            + ": "
                            + ex
                        );
                    }
                }

                // All or nothing: even one skipped or failed entry keeps the distribution and
                // activation steps switched off.
                registered = registeredCount == scraps.Count;

                if (registered)
                {
                    Logger.LogInfo("[VALMENO NET] V1.0.5 NORMAL REGISTRERT TIDLIG! " + registeredCount + " av " + scraps.Count + " med egne nettverks-ID-er.");
                }
                else
                {
                    Logger.LogError("[VALMENO NET] Bare " + registeredCount + " av " + scraps.Count + " registrert. Fordelingspatchen holdes deaktivert.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[VALMENO NET] Oppstartsfeil: " + ex);
            }
        }

        // Beregner reell geometri relativt til et gitt rotobjekt.
        private bool CalculateMeshBounds(
            Transform modelRoot,
            Transform relativeTo,
            out Bounds result
        )
        {
            result = new Bounds(
                Vector3.zero,
                Vector3.zero
            );

            // The true argument includes inactive children, so meshes on disabled parts still
            // count toward the size.
            MeshFilter[] filters =
                modelRoot.GetComponentsInChildren<MeshFilter>(true);

            bool initialized = false;

            foreach (MeshFilter filter in filters)
            {
                if (
                    filter == null
                    || filter.sharedMesh == null
                )
                {
                    continue;
                }

                // sharedMesh.bounds lies in the mesh's own local space. Taking all eight corners
                // through world space into relativeTo's space gives a box aligned to relativeTo
                // that includes child rotation and scale. For example, a 1 m cube turned 45
                // degrees about y measures about 1.414 m along x.
                Bounds meshBounds =
                    filter.sharedMesh.bounds;

                Vector3 min =
                    meshBounds.min;

                Vector3 max =
                    meshBounds.max;

                for (int xi = 0; xi < 2; xi++)
                {
                    for (int yi = 0; yi < 2; yi++)
                    {
                        for (int zi = 0; zi < 2; zi++)
                        {
                            Vector3 localPoint =
                                new Vector3(
                                    xi == 0 ? min.x : max.x,
                                    yi == 0 ? min.y : max.y,
                                    zi == 0 ? min.z : max.z
                                );

                            Vector3 worldPoint =
                                filter.transform
                                    .TransformPoint(
                                        localPoint
                                    );

                            Vector3 relativePoint =
                                relativeTo
                                    .InverseTransformPoint(
                                        worldPoint
                                    );

                            // The first corner seeds the box. If the zero-sized starting box were
                            // encapsulated instead, the origin would always be inside the result
                            // and distort both center and size.
                            if (!initialized)
                            {
                                result =
                                    new Bounds(
                                        relativePoint,
                                        Vector3.zero
                                    );

                                initialized = true;
                            }
                            else
                            {
                                result.Encapsulate(
                                    relativePoint
                                );
                            }
                        }
                    }
                }
            }

            // False only when no child has a mesh, so the returned bounds are meaningful only when
            // this returns true.
            return initialized;
        }

        /// <summary>
        /// Sizes a visual from its combined mesh bounds in three measurements: measure, scale to
        /// the target height, re-center on the prefab origin, then measure again for the collider.
        /// It depends on visual being a direct child of prefab, whose scale RegisterScrap has
        /// already set to one.
        /// </summary>
        private bool PreparePainting(
            Scrap scrap,
            GameObject visual,
            GameObject prefab,
            out Vector3 colliderCenter,
            out Vector3 colliderSize
        )
        {
            colliderCenter = Vector3.zero;
            colliderSize = Vector3.zero;

            // Scaler visualen etter høyden.
            Bounds raw;

            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out raw
                ))
            {
                Logger.LogError(
                    "[VALMENO SIZE] Fant ingen geometri: "
                    + scrap.Name
                );

                return false;
            }

            // Guards the division below. A flat or degenerate mesh would otherwise give an
            // infinite or huge factor.
            if (raw.size.y <= 0.000001f)
            {
                Logger.LogError(
                    "[VALMENO SIZE] Ugyldig høyde: "
                    + scrap.Name
                );

                return false;
            }

            // Uniform scale chosen from height alone. A model 0.75 m tall with a target of 1.5
            // gets a factor of 2, which also doubles its width and depth.
            float factor =
                scrap.TargetHeight / raw.size.y;

            // Multiplying keeps any scale the visual already has, such as the original model scale
            // that license plates keep.
            visual.transform.localScale *= factor;

            // Én måling etter scale.
            Bounds scaled;

            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out scaled
                ))
            {
                return false;
            }

            // Flytter visualen, ikke rotobjektet selv, for å bevare PhysicsProp-komponenten.
            visual.transform.localPosition -=
                scaled.center;

            // Ny måling etter flytt.
            Bounds finalBounds;

            // Measuring again gives the exact box after the move. Its center should be near zero,
            // and it is used directly so any leftover offset still ends up in the collider.
            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out finalBounds
                ))
            {
                return false;
            }

            colliderCenter =
                finalBounds.center;

            // Per-axis minimums of 0.15, 0.24 and 0.08 keep small items easy to grab. A plate
            // 0.165 m tall gets 0.165 + 0.09 = 0.255 on y, so the minimum does not apply there.
            colliderSize =
                new Vector3(
                    Mathf.Max(
                        finalBounds.size.x
                        + PickupMargin * 2,
                        0.15f
                    ),

                    Mathf.Max(
                        finalBounds.size.y
                        + PickupMargin * 2,
                        0.24f
                    ),

                    Mathf.Max(
                        finalBounds.size.z
                        + PickupMargin * 2,
                        0.08f
                    )
                );

            Logger.LogInfo(
                "[VALMENO SIZE] "
                + scrap.Name
                + " | Før: "
                + raw.size
                + " | Faktor: "
                + factor.ToString("F3")
                + " | Etter: "
                + finalBounds.size
                + " | Collider: "
                + colliderSize
            );

            return true;
        }

        /// <summary>
        /// Follows the same measure, scale, re-center and measure sequence as PreparePainting, but
        /// scales by the longest axis and uses a 0.15 minimum on every collider axis.
        /// </summary>
        private bool PrepareFullBounds(
            Scrap scrap,
            GameObject visual,
            GameObject prefab,
            out Vector3 colliderCenter,
            out Vector3 colliderSize
        )
        {
            colliderCenter = Vector3.zero;
            colliderSize = Vector3.zero;

            // Måler hele modellen slik den faktisk ligger i prefaben.
            Bounds raw;

            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out raw
                ))
            {
                return false;
            }

            // Uses the longest of the three axes so the whole model fits the target size whatever
            // its orientation. A model 1.8 m long with a target of 0.9 gets a factor of 0.5.
            float largestAxis = Mathf.Max(
                raw.size.x,
                raw.size.y,
                raw.size.z
            );

            // Same guard against division by a near-zero size as in PreparePainting.
            if (largestAxis < 0.000001f)
                return false;

            // Skalerer hele modellen samlet etter lengste akse.
            float factor = scrap.TargetHeight / largestAxis;
            visual.transform.localScale *= factor;

            Bounds scaled;

            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out scaled
                ))
            {
                return false;
            }

            // PhysicsProp og alle komponenter ligger fortsatt på rotobjektet.
            visual.transform.localPosition -= scaled.center;

            Bounds finalBounds;

            if (!CalculateMeshBounds(
                    visual.transform,
                    prefab.transform,
                    out finalBounds
                ))
            {
                return false;
            }

            colliderCenter = finalBounds.center;

            colliderSize = new Vector3(
                Mathf.Max(finalBounds.size.x + PickupMargin * 2, 0.15f),
                Mathf.Max(finalBounds.size.y + PickupMargin * 2, 0.15f),
                Mathf.Max(finalBounds.size.z + PickupMargin * 2, 0.15f)
            );

            Logger.LogInfo(
                "[VALMENO PIG SIZE] "
                + scrap.Name
                + " | before="
                + raw.size
                + " | factor="
                + factor.ToString("F3")
                + " | after="
                + finalBounds.size
                + " | collider="
                + colliderSize
            );

            return true;
        }



        /// <summary>
        /// Builds one network prefab from the template. It hides the template's visuals, attaches
        /// the model as a child, sizes the visual and the box collider by one of three branches,
        /// fixes up layers, colliders and physics, copies the template Item, and registers the copy
        /// with LethalLib. Every failure destroys the clone and returns false.
        /// </summary>
        private bool RegisterScrap(Scrap scrap, Item template)
        {
            // LethalLib clones the template's spawn prefab as a network prefab. The name is built
            // from Name with spaces removed, so the entry named Battery becomes
            // Valmeno_Battery_Network.
            GameObject prefab = NetworkPrefabs.CloneNetworkPrefab(
                template.spawnPrefab,
                "Valmeno_" + scrap.Name.Replace(" ", "") + "_Network"
            );

            prefab.SetActive(true);

            prefab.AddComponent<ValmenoSpawnCleanup>();

            if (scrap.UseFullBounds)
            {
                prefab.AddComponent<ValmenoPigRuntimeScale>();
            }

            // Rotobjektet får identitetsskala.
            // Alt faktisk visuelt innhold legges i underobjektet.
            if (scrap.IsPainting || scrap.UseFullBounds)
            {
                Logger.LogInfo(
                    "[VALMENO SCALE] "
                    + scrap.Name
                    + " | Rot før: "
                    + prefab.transform.localScale
                );

                prefab.transform.localScale =
                    Vector3.one;

                Logger.LogInfo(
                    "[VALMENO SCALE] "
                    + scrap.Name
                    + " | Rot etter: "
                    + prefab.transform.localScale
                );
            }

            PhysicsProp physicsProp = prefab.GetComponent<PhysicsProp>();
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();

            // Both components are required for a spawnable networked item. Without them the clone
            // is discarded and the entry counts as failed.
            if (physicsProp == null || networkObject == null)
            {
                Logger.LogError("[VALMENO] Mangler PhysicsProp / NetworkObject: " + scrap.Name);
                UnityEngine.Object.Destroy(prefab);
                return false;
            }

            // Rydder av Big bolts visual. Collideren settes etter scaling.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;

            MeshFilter oldFilter = prefab.GetComponent<MeshFilter>();
            if (oldFilter != null)
                oldFilter.sharedMesh = null;

            ScanNodeProperties scanNode =
                prefab.GetComponentInChildren<ScanNodeProperties>(true);

            // The scan node is searched for among inactive children too. Its header shows the
            // entry Name.
            if (scanNode != null)
            {
                scanNode.headerText = scrap.Name;
                scanNode.subText = "Value: ";
                scanNode.nodeType = 2;
                scanNode.minRange = 0;
                scanNode.maxRange = 13;
                scanNode.requiresLineOfSight = false;
            }

            // The model is parented to the prefab root, and its local position and rotation are
            // then reset so it starts on the root origin.
            GameObject visual = UnityEngine.Object.Instantiate(
                scrap.Model,
                prefab.transform,
                false
            );

            visual.name = scrap.Name.Replace(" ", "") + "_Visual";

            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;

            // License plates are recognised only by their asset path prefix, not by a flag.
            bool licensePlate = scrap.AssetPath
                .StartsWith(
                    "Assets/LicensePlates/",
                    StringComparison.OrdinalIgnoreCase
                );

            // Lisensskiltene beholder prefabens egen skala.
            visual.transform.localScale =
                licensePlate
                ? scrap.Model.transform.localScale
                : Vector3.one;

            if (licensePlate)
            {
                Logger.LogInfo(
                    "[VALMENO PLATE SCALE] "
                    + scrap.Name
                    + " | Original prefab scale="
                    + visual.transform.localScale
                );
            }

            // DestroyImmediate removes the model's own physics parts at once, so the collider
            // sweep further down, which lists the prefab's colliders, never finds them and only
            // the root's Rigidbody and box act on the item.
            foreach (Rigidbody rigidbody in visual.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rigidbody);

            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);

            // The first MeshRenderer found becomes mainObjectRenderer, and the renderer branch
            // measures only this one. A model with no MeshRenderer cannot be registered.
            MeshRenderer visualRenderer =
                visual.GetComponentInChildren<MeshRenderer>(true);

            if (visualRenderer == null)
            {
                Logger.LogError("[VALMENO] Mangler MeshRenderer: " + scrap.Name);
                UnityEngine.Object.Destroy(prefab);
                return false;
            }

            // Makes every model renderer visible, including any the model asset had disabled.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;

            Vector3 colliderCenter;
            Vector3 colliderSize;

            // UseFullBounds is checked first, so an entry with both flags follows the longest-axis
            // path.
            if (scrap.UseFullBounds)
            {
                if (!PrepareFullBounds(
                        scrap,
                        visual,
                        prefab,
                        out colliderCenter,
                        out colliderSize
                    ))
                {
                    Logger.LogError("[VALMENO PIG SIZE] Kunne ikke beregne geometri");
                    UnityEngine.Object.Destroy(prefab);
                    return false;
                }
            }
            else if (scrap.IsPainting)
            {
                if (!PreparePainting(
                        scrap,
                        visual,
                        prefab,
                        out colliderCenter,
                        out colliderSize
                    ))
                {
                    UnityEngine.Object.Destroy(prefab);
                    return false;
                }
            }
            else
            {
                // Car keys are recognised by asset path prefix and sized by their longest edge
                // instead of their height.
                bool carKey = scrap.AssetPath.StartsWith(
                    "Assets/CarKeys/",
                    StringComparison.OrdinalIgnoreCase
                );

                // renderer.bounds is a world-space box around the first MeshRenderer only. Other
                // meshes in the model are ignored by this branch's sizing and collider.
                Vector3 originalWorldSize = visualRenderer.bounds.size;

                // Bilnøklene skaleres etter lengste kant, øvrige etter høyden.
                float currentSize = carKey
                    ? Mathf.Max(
                        originalWorldSize.x,
                        originalWorldSize.y,
                        originalWorldSize.z
                    )
                    : originalWorldSize.y;

                // If the measured size is 0.0001 m or less, the scale is left unchanged instead of
                // being blown up by the division.
                if (currentSize > 0.0001f)
                {
                    float factor =
                        scrap.TargetHeight / currentSize;

                    visual.transform.localScale *= factor;

                    // The length after scaling is read again from the renderer bounds, which
                    // reflect the new scale.
                    if (carKey)
                    {
                        Logger.LogInfo(
                            "[VALMENO KEY SIZE] "
                            + scrap.Name
                            + " | Lengde før="
                            + currentSize.ToString("F4")
                            + " m | Mål="
                            + scrap.TargetHeight.ToString("F4")
                            + " m | Faktor="
                            + factor.ToString("F4")
                            + " | Lengde etter="
                            + Mathf.Max(
                                visualRenderer.bounds.size.x,
                                visualRenderer.bounds.size.y,
                                visualRenderer.bounds.size.z
                            ).ToString("F4")
                            + " m"
                        );
                    }
                }

                // Flytter modellen til prefab-objektets senter.
                Vector3 localCenterOffset =
                    visualRenderer.bounds.center
                    - prefab.transform.position;

                visual.transform.position -= localCenterOffset;

                Bounds worldBounds = visualRenderer.bounds;

                // The collider lives on the root, so the world center and size are converted into
                // root space.
                colliderCenter = prefab.transform.InverseTransformPoint(
                    worldBounds.center
                );

                // InverseTransformVector applies the root's rotation and scale, and rotation can
                // make components negative, which is why the absolute values are taken next.
                Vector3 localSize = prefab.transform.InverseTransformVector(
                    worldBounds.size
                );

                localSize = new Vector3(
                    Mathf.Abs(localSize.x),
                    Mathf.Abs(localSize.y),
                    Mathf.Abs(localSize.z)
                );

                // Same margin as the other branches, with minimums of 0.15, 0.24 and 0.15. A key
                // 0.16 m long but 0.02 m thick gets 0.11 on y, which rises to the 0.24 minimum.
                colliderSize = new Vector3(
                    Mathf.Max(localSize.x + PickupMargin * 2, 0.15f),
                    Mathf.Max(localSize.y + PickupMargin * 2, 0.24f),
                    Mathf.Max(localSize.z + PickupMargin * 2, 0.15f)
                );
            }

            // Reuses the template's BoxCollider when one exists. Otherwise a new one is added.
            BoxCollider box = prefab.GetComponent<BoxCollider>();
            if (box == null)
                box = prefab.AddComponent<BoxCollider>();

            box.center = colliderCenter;
            box.size = colliderSize;
            box.isTrigger = false;
            box.enabled = true;

            int propsLayer = LayerMask.NameToLayer("Props");
            // Falls back to layer 6 only when no layer named Props exists.
            prefab.layer = propsLayer >= 0 ? propsLayer : 6;

            // Leaves only the sized box active. Colliders on the scan node or its children are
            // skipped and stay as they were.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider == box)
                    continue;

                if (scanNode != null && collider.transform.IsChildOf(scanNode.transform))
                    continue;

                collider.enabled = false;
            }

            // Scannode er metadata, ikke collider
            if (scanNode != null)
                scanNode.transform.localPosition = Vector3.zero;

            // Mass is set only if the template carries a Rigidbody, and depends only on
            // IsPainting.
            Rigidbody rb = prefab.GetComponent<Rigidbody>();

            if (rb != null)
            {
                rb.mass = scrap.IsPainting ? 0.50f : 0.05f;
                rb.useGravity = true;
            }

            // Instantiating a copy keeps the template Item asset unchanged for the base game.
            Item item = UnityEngine.Object.Instantiate(template);
            item.name = "Valmeno_" + scrap.Name.Replace(" ", "") + "_Item";

            item.itemName = scrap.Name;
            item.spawnPrefab = prefab;
            item.minValue = scrap.MinValue;
            item.maxValue = scrap.MaxValue;
            item.isScrap = true;
            item.twoHanded = false;
            item.weight = scrap.IsPainting ? 1.1f : 1f;
            // Empty variant arrays stop the template's mesh and material variants from being
            // applied to this model.
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.positionOffset = Vector3.zero;

            // The prop uses the new Item, the first visual MeshRenderer and only the sized box as
            // its colliders.
            physicsProp.itemProperties = item;
            physicsProp.grabbable = true;
            physicsProp.mainObjectRenderer = visualRenderer;
            physicsProp.propColliders = new Collider[] { box };

            prefab.tag = "PhysicsProp";

            scrap.Prefab = prefab;
            scrap.Item = item;

            // LethalLib adds the item to every level type with its base Rarity.
            // ApplyScrapDistribution later replaces these weights in the current level's table.
            Items.RegisterScrap(item, scrap.Rarity, LethalLib.Modules.Levels.LevelTypes.All);

            Logger.LogInfo(
                "[VALMENO] Registrert: "
                + scrap.Name
                + " | Verdi: "
                + scrap.MinValue
                + "-"
                + scrap.MaxValue
                + " | Grunnvekt: "
                + scrap.Rarity
            );

            return true;
        }

        /// <summary>
        /// Identifies an item as one of this mod's by reference or by item name. The name match
        /// also catches other Item objects that carry the same name. Entries whose Item is still
        /// null never match.
        /// </summary>
        private Scrap FindScrap(Item item)
        {
            if (item == null)
                return null;

            foreach (Scrap scrap in scraps)
            {
                if (scrap.Item == null)
                    continue;

                if (item == scrap.Item || item.itemName == scrap.Item.itemName)
                    return scrap;
            }

            return null;
        }

        private void EnsureGlobalItemList()
        {
            if (
                StartOfRound.Instance == null
                || StartOfRound.Instance.allItemsList == null
                || StartOfRound.Instance.allItemsList.itemsList == null
            )
                return;

            List<Item> itemsList =
                StartOfRound.Instance.allItemsList.itemsList;

            foreach (Scrap scrap in scraps)
            {
                if (scrap.Item == null)
                    continue;

                bool alreadyRegistered = false;

                foreach (Item item in itemsList)
                {
                    if (
                        item == scrap.Item
                        || (item != null && item.itemName == scrap.Item.itemName)
                    )
                    {
                        alreadyRegistered = true;
                        break;
                    }
                }

                if (!alreadyRegistered)
                    itemsList.Add(scrap.Item);
            }
        }

        // Registrerer Valmeno-scrap i alle planeters vanlige scraptabell.
        private void EnsureAllLevelsScrap()
        {
            if (
                StartOfRound.Instance == null
                || StartOfRound.Instance.levels == null
            )
                return;

            foreach (SelectableLevel level in StartOfRound.Instance.levels)
            {
                EnsureLevelScrap(level);
            }
        }

        /// <summary>
        /// Adds any missing table entry to a level at its base Rarity. An item counts as present if
        /// the level already lists the same Item or one with the same name, so repeated calls add
        /// no duplicates.
        /// </summary>
        private void EnsureLevelScrap(SelectableLevel level)
        {
            if (
                level == null
                || level.spawnableScrap == null
            )
                return;

            foreach (Scrap scrap in scraps)
            {
                if (scrap.Item == null)
                    continue;

                bool alreadyInLevel = false;

                foreach (SpawnableItemWithRarity entry in level.spawnableScrap)
                {
                    if (
                        entry != null
                        && entry.spawnableItem != null
                        && (
                            entry.spawnableItem == scrap.Item
                            || entry.spawnableItem.itemName == scrap.Item.itemName
                        )
                    )
                    {
                        alreadyInLevel = true;
                        break;
                    }
                }

                if (!alreadyInLevel)
                {
                    level.spawnableScrap.Add(
                        new SpawnableItemWithRarity(
                            scrap.Item,
                            scrap.Rarity
                        )
                    );
                }
            }
        }


        /// <summary>
        /// Server-side only, and only after full registration. It splits the current level table
        /// into other scrap and this mod's scrap, then rebuilds it so the mod's total weight is
        /// four times the other weight. The new list holds the unchanged other entries plus one
        /// fresh entry per registered item. Earlier mod entries are filtered out before the
        /// rebuild, so repeated rounds do not compound the weights.
        /// </summary>
        private void ApplyScrapDistribution()
        {
            if (
                !registered
                || StartOfRound.Instance == null
                || NetworkManager.Singleton == null
                || !NetworkManager.Singleton.IsServer
            )
                return;

            SelectableLevel level =
                StartOfRound.Instance.currentLevel;

            if (
                level == null
                || level.spawnableScrap == null
            )
                return;

            // Fikser tabellen i det sekundet runden starter.
            EnsureLevelScrap(level);

            List<SpawnableItemWithRarity> otherScrap =
                new List<SpawnableItemWithRarity>();

            List<Scrap> ownScrap =
                new List<Scrap>();

            int otherRarity = 0;
            int ownRarity = 0;

            foreach (SpawnableItemWithRarity entry in level.spawnableScrap)
            {
                if (
                    entry == null
                    || entry.spawnableItem == null
                )
                    continue;

                // Entries for this mod's items, including any left from an earlier round or from
                // LethalLib, are removed here and rebuilt below.
                if (FindScrap(entry.spawnableItem) != null)
                    continue;

                otherScrap.Add(entry);
                // Negative weights count as zero in the total, but the entry is still copied with
                // its original value.
                otherRarity += Mathf.Max(
                    0,
                    entry.rarity
                );
            }

            // Once registered is true every entry has an Item, so with all 50 entries ownRarity
            // comes to 818.
            foreach (Scrap scrap in scraps)
            {
                if (scrap.Item == null)
                    continue;

                ownScrap.Add(scrap);
                ownRarity += scrap.Rarity;
            }

            // With no registered items, or a zero total, the table is left as it was.
            if (ownScrap.Count == 0 || ownRarity <= 0)
                return;

            // With no positive other weight, no 80/20 ratio can be formed, so the mod's items are
            // added at their base Rarity beside the zero-weight other entries.
            if (otherRarity <= 0)
            {
                Logger.LogWarning(
                    "[VALMENO 80/20] Ingen vanlig scrap på "
                    + level.PlanetName
                    + ". Bruker bare Valmeno-scrap."
                );

                List<SpawnableItemWithRarity> onlyOwn =
                    new List<SpawnableItemWithRarity>(otherScrap);

                foreach (Scrap scrap in ownScrap)
                {
                    onlyOwn.Add(
                        new SpawnableItemWithRarity(
                            scrap.Item,
                            scrap.Rarity
                        )
                    );
                }

                level.spawnableScrap = onlyOwn;
                return;
            }

            // Valmeno får 80 % når annen scrap utgjør 20 %.
            int ownTotal = Mathf.RoundToInt(
                otherRarity * ValmenoShare / (1f - ValmenoShare)
            );

            // Hver egen scrap-type må ha minst vekt 1.
            ownTotal = Mathf.Max(ownTotal, ownScrap.Count);

            List<SpawnableItemWithRarity> final =
                new List<SpawnableItemWithRarity>(otherScrap);

            int remainingTotal = ownTotal;
            int remainingRarity = ownRarity;

            // Splits ownTotal across the items in proportion to Rarity. With ownTotal 1200 and
            // ownRarity 818, the first entry (Rarity 25) gets round(1200 × 25 / 818) =
            // round(36.67) = 37. That leaves 1163 for the rest, to be split by the remaining 793
            // of rarity.
            for (int i = 0; i < ownScrap.Count; i++)
            {
                Scrap scrap = ownScrap[i];
                int typesLeft = ownScrap.Count - i;

                int weight;

                // The last item takes everything left, so the weights always add up to exactly
                // ownTotal despite rounding. The clamp on earlier items keeps this remainder at 1
                // or more.
                if (i == ownScrap.Count - 1)
                {
                    weight = remainingTotal;
                }
                else
                {
                    int proportional =
                        Mathf.RoundToInt(
                            remainingTotal
                            * scrap.Rarity
                            / (float)remainingRarity
                        );

                    // La hvert gjenværende scrap-type beholde minst vekt 1.
                    weight = Mathf.Clamp(
                        proportional,
                        1,
                        remainingTotal - (typesLeft - 1)
                    );
                }

                final.Add(
                    new SpawnableItemWithRarity(
                        scrap.Item,
                        weight
                    )
                );

                remainingTotal -= weight;
                remainingRarity -= scrap.Rarity;
            }

            // The level gets a new list, and the old list object is not modified.
            level.spawnableScrap = final;

            // Re-reads the finished table to log every entry and the actual totals, classified
            // with the same FindScrap test.
            int finalEntries = 0;
            int actualOwnRarity = 0;
            int actualOtherRarity = 0;

            foreach (SpawnableItemWithRarity entry in level.spawnableScrap)
            {
                if (
                    entry == null
                    || entry.spawnableItem == null
                )
                    continue;

                int entryRarity = Mathf.Max(0, entry.rarity);

                if (FindScrap(entry.spawnableItem) != null)
                    actualOwnRarity += entryRarity;
                else
                    actualOtherRarity += entryRarity;

                finalEntries++;

                Logger.LogInfo(
                    "[VALMENO DIAG TABLE] "
                    + entry.spawnableItem.itemName
                    + " | weight="
                    + entryRarity
                    + " | own="
                    + (FindScrap(entry.spawnableItem) != null)
                );
            }

            Logger.LogInfo(
                "[VALMENO DIAG TABLE] TOTAL entries="
                + finalEntries
                + " valmeno="
                + actualOwnRarity
                + " vanilla="
                + actualOtherRarity
            );

            // The share shown uses the planned totals. With 300 and 1200 it reads 80.0%.
            Logger.LogInfo(
                "[VALMENO 80/20] "
                + level.PlanetName
                + " | Vanlig vekt: "
                + otherRarity
                + " | Valmeno vekt: "
                + ownTotal
                + " | Valmeno-andel: "
                + (100f * ownTotal / (otherRarity + ownTotal))
                    .ToString("F1")
                + "%"
            );
        }


        // Kontrollerer kun om scrapen er fysisk aktiv.
        // Den endrer aldri Item eller itemProperties.
        private void ActivateNaturalScrap()
        {
            if (!registered)
                return;

            if (
                NetworkManager.Singleton == null
                || !NetworkManager.Singleton.IsServer
            )
                return;

            // FindObjectsOfTypeAll also returns prefab assets and inactive objects. The
            // scene.IsValid check below drops the ones not placed in a scene.
            GrabbableObject[] allObjects =
                Resources.FindObjectsOfTypeAll<GrabbableObject>();

            foreach (GrabbableObject obj in allObjects)
            {
                if (
                    obj == null
                    || obj.gameObject == null
                    || !obj.gameObject.scene.IsValid()
                )
                {
                    continue;
                }

                Scrap scrap = FindScrap(obj.itemProperties);

                // Skips objects that are not this mod's items and the registered prefab itself, so
                // only spawned copies are handled.
                if (
                    scrap == null
                    || obj.gameObject == scrap.Prefab
                )
                    continue;

                if (!obj.isInFactory)
                    continue;

                // The two entries whose table range is 1 to 1 have their scrap value set back to 1
                // if the spawned value differs.
                if (
                    (
                        scrap.Name == "Pepsi Max"
                        || scrap.Name == "Clausthaler"
                    )
                    && obj.scrapValue != 1
                )
                {
                    obj.SetScrapValue(1);
                }

                if (!obj.gameObject.activeSelf)
                    obj.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Server-side diagnostic. It counts in-factory scrap in loaded scenes by item name, plus
        /// how many are this mod's and how many are inactive, and tags each line with the stage
        /// label.
        /// </summary>
        private void LogActualScrap(string stage)
        {
            if (
                NetworkManager.Singleton == null
                || !NetworkManager.Singleton.IsServer
            )
                return;

            GrabbableObject[] allObjects =
                Resources.FindObjectsOfTypeAll<GrabbableObject>();

            Dictionary<string, int> counts =
                new Dictionary<string, int>();

            int total = 0;
            int own = 0;
            int inactive = 0;

            foreach (GrabbableObject obj in allObjects)
            {
                if (
                    obj == null
                    || obj.gameObject == null
                    || !obj.gameObject.scene.IsValid()
                    || obj.itemProperties == null
                    || !obj.itemProperties.isScrap
                    || !obj.isInFactory
                )
                    continue;

                total++;

                Scrap scrap = FindScrap(obj.itemProperties);

                if (scrap != null)
                    own++;

                if (!obj.gameObject.activeSelf)
                    inactive++;

                // Items without a name are grouped under one placeholder key instead of failing
                // the dictionary lookup.
                string name =
                    obj.itemProperties.itemName ?? "<unnamed>";

                if (!counts.ContainsKey(name))
                    counts[name] = 0;

                counts[name]++;
            }

            Logger.LogInfo(
                "[VALMENO DIAG ACTUAL] "
                + stage
                + " | factory scrap="
                + total
                + " | valmeno="
                + own
                + " | inactive="
                + inactive
            );

            foreach (KeyValuePair<string, int> pair in counts)
            {
                Logger.LogInfo(
                    "[VALMENO DIAG ACTUAL] "
                    + stage
                    + " | "
                    + pair.Key
                    + " x"
                    + pair.Value
                );
            }
        }

        /// <summary>
        /// The coroutine runs on the plugin's own MonoBehaviour, so it stops if the plugin object
        /// is destroyed.
        /// </summary>
        private void ActivateAfterGeneration()
        {
            StartCoroutine(
                ActivateGeneratedScrap()
            );
        }

        /// <summary>
        /// Waits of 1, 4 and 10 seconds give checks at 1, 5 and 15 seconds after generation. Each
        /// check reactivates and then logs, so every log line shows the state after reactivation.
        /// </summary>
        private IEnumerator ActivateGeneratedScrap()
        {
            yield return new WaitForSeconds(1f);
            ActivateNaturalScrap();
            LogActualScrap("+1s");

            yield return new WaitForSeconds(4f);
            ActivateNaturalScrap();
            LogActualScrap("+5s");

            yield return new WaitForSeconds(10f);
            ActivateNaturalScrap();
            LogActualScrap("+15s");
        }
    }
}
