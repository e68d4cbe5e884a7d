/*
 * Loads the plug-in against a prepared settings file and checks what the load writes out and logs,
 * with and without the shipped asset bundle beside the tests.
 */
using System;
using System.IO;
using Xunit;

namespace SkywingCape.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsAllSectionsKeepsAUsersValueAndLoadsTheBundle()
        {
            // A user's MaxWinkelGrad of 20 must survive the rewrite of the settings file and reach
            // the bridge, whose log reports Winkel=20.
            using (Session game = new Session("[ClothBridge]\nMaxWinkelGrad = 20\n"))
            {
                string settings = File.ReadAllText(game.ConfigFile);
                foreach (string section in new[] { "[OptikTest]", "[AnimationTest]", "[ClothBridge]", "[Pin25]", "[Performance]" })
                {
                    Assert.Contains(section, settings);
                }
                Assert.Contains("MaxWinkelGrad = 20", settings);
                Assert.Contains("Winkel=20,", game.Log);
                Assert.Contains("SWC Animation: Rigged-Cape gefunden", game.Log);
            }
        }

        [Fact]
        public void WithoutTheBundleTheSettingsStillLoadAndNoCapeIsWorn()
        {
            string bundle = Path.Combine(AppContext.BaseDirectory, "skywingcape_animated");
            // The bundle is renamed away for this test only, and finally renames it back even when
            // an assertion fails, because the other tests load it from the same folder.
            File.Move(bundle, bundle + ".away");
            try
            {
                using var game = new Session();
                game.Equip();
                game.Play(0.5f);
                Assert.Contains("[Warning:SkywingCape] SWC Animation: Bundle nicht gefunden (statische Vorschau als Fallback): " + bundle, game.Log);
                Assert.Contains("[Pin25]", File.ReadAllText(game.ConfigFile));
                Assert.Null(game.Cape);
            }
            finally { File.Move(bundle + ".away", bundle); }
        }
    }
}
