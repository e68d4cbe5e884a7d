using System.IO;
using Xunit;

namespace SkywingCape.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsAllSectionsAndKeepsAUsersValue()
        {
            using (Session game = new Session("[ClothBridge]\nMaxWinkelGrad = 20\n"))
            {
                string settings = File.ReadAllText(game.ConfigFile);
                foreach (string section in new[] { "[OptikTest]", "[AnimationTest]", "[ClothBridge]", "[Pin25]", "[Performance]" })
                {
                    Assert.Contains(section, settings);
                }
                Assert.Contains("MaxWinkelGrad = 20", settings);
                Assert.Contains("Winkel=20,", game.Log);
            }
        }
    }
}
