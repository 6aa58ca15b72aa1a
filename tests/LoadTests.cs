/*
 * Checks where the plug-in finds its bundle and what it leaves behind. A missing bundle must mean
 * no Harmony patches and no LethalLib scrap, and destroying the plug-in object must remove its
 * patches and clear Plugin.Instance. PluginHasPatches looks for any patched method whose owners
 * include the plug-in's Harmony ID.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Xunit;

namespace SyroNia.Tests
{
    /// <summary>
    /// J1 load and J8 unload.
    /// </summary>
    public class LoadTests : HostTest
    {
        private static bool PluginHasPatches()
        {
            return Harmony.GetAllPatchedMethods()
                .Any(method => Harmony.GetPatchInfo(method).Owners.Contains("no.valmeno.scrappack"));
        }

        [Fact]
        public void BundleUnderAssetsIsUsedWhenNoneIsBesideTheDll()
        {
            // Moving the bundle into Assets leaves none beside the DLL. Dispose deletes Assets and
            // rewrites the shipped bundle afterward.
            Directory.CreateDirectory(Path.Combine(PluginFolder, "Assets"));
            File.Move(BundlePath, Path.Combine(PluginFolder, "Assets", "valmenoscrap"));

            StartGame();

            Assert.Equal(50, Items.Scrap.Count);
        }

        [Fact]
        public void WithoutBundleNothingIsPatchedOrRegistered()
        {
            File.Delete(BundlePath);

            StartGame();

            Assert.False(PluginHasPatches());
            Assert.Empty(Items.Scrap);
        }

        [Fact]
        public void UnloadRemovesEveryPatchAndTheInstance()
        {
            StartGame();
            Assert.True(PluginHasPatches());

            // The patch check comes straight after Destroy, with no frames run in between.
            UnityEngine.Object.Destroy(PluginObject);

            Assert.False(PluginHasPatches());
            Assert.Null(Plugin.Instance);
        }
    }
}
