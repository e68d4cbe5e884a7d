/*
 * Drives the cape's Pin25 runtime through a Session and checks what it produces. Each test writes
 * optional config text, equips the cape, advances fixed 1/60 s frames, then reads the captured
 * log, the display renderers, the feathers' forceRenderingOff flag or raw mesh vertices. Vertices
 * reads the shared mesh under a named bone, and Rear turns the lower centre feather into distances
 * behind the player, so two configurations can be compared as plain numbers.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkywingCape.Tests
{
    /// <summary>The Pin25 runtime in the running game.</summary>
    public class Pin25RuntimeTests
    {
        private static Vector3[] Vertices(Session game, string feather)
        {
            // Vertices stay in the mesh's local space, and callers compare whole arrays, so any
            // rebuild that moves any vertex counts as a change.
            return game.Bone(feather).GetComponentInChildren<MeshFilter>().sharedMesh.vertices;
        }

        /// <summary>How far each lower centre feather vertex hangs behind the player after 3 s standing.</summary>
        private static float[] Rear(string settings)
        {
            using var game = new Session(settings);
            game.Equip();
            game.Play(3f);
            Transform display = game.Bone("SWC_CenterFill_Lower").Find("SWC_Pin25_Display");
            // Each vertex goes from display-local space to world space and then into player-local
            // space, and the sign flip makes "behind" positive: a player-local z of -0.3 becomes
            // 0.3.
            return Vertices(game, "SWC_CenterFill_Lower").Select(v => -game.Player.transform.InverseTransformPoint(display.TransformPoint(v)).z).ToArray();
        }

        [Fact]
        public void ADisplayOutOfScaleTurnsPin25OffAndShowsTheFeathersAgain()
        {
            using var game = new Session();
            game.Equip();
            game.Play(1f);
            // After one second standing with the wings folded, every feather is hidden while the
            // displays draw instead.
            Assert.All(game.Feathers, f => Assert.True(f.forceRenderingOff));
            // An OffsetZ of 20 puts the display out of game scale, and Pin25 must then switch
            // itself off at runtime, log both errors, drop every display and unhide the feathers.
            game.Set("OptikTest", "OffsetZ", 20f);
            game.Play(0.5f);
            Assert.Contains("[Error  :SkywingCape] SWC Pin25 v0.13.1c: deaktiviert; Originalanimation bleibt aktiv.", game.Log);
            Assert.Contains("SWC Pin25: Display ausserhalb Spielmassstab", game.Log);
            Assert.Empty(game.Displays);
            Assert.All(game.Feathers, f => Assert.False(f.forceRenderingOff));
        }

        [Fact]
        public void TheDisplaysShowOnlyWhileTheWingsAreFolded()
        {
            using var game = new Session();
            game.Equip();
            game.Play(1f);
            Assert.Equal(10, game.Displays.Length);
            // The 30 m drop plus a jump opens the wings, and landing must bring all 10 displays
            // back within 1.5 s.
            game.Drop(30f);
            game.Jump();
            game.Play(1f);
            Assert.Empty(game.Displays);
            Assert.All(game.Feathers, f => Assert.False(f.forceRenderingOff));
            game.Land();
            game.Play(1.5f);
            Assert.Equal(10, game.Displays.Length);
        }

        [Theory]
        [InlineData("", 1f, 0f, 0f, "Front 0.00 | Seite 0.45")]
        [InlineData("", 0f, 0f, 4f, "Front 0.50 | Seite 0.00")]
        [InlineData("[Pin25]\nAutomatischerWind = false\nTestFront = 0.3\nTestSeite = -2\n", 0f, -1f, 4f, "Front 0.30 | Seite -1.00")]
        public void TheSolverInputComesFromWindAndMovementOrFromTheTestValues(string settings, float windX, float windZ, float speed, string input)
        {
            using var game = new Session(settings);
            // Wind and velocity are set before Equip so the first solver log already reflects
            // them.
            EnvMan.instance.m_windDir = new Vector3(windX, 0f, windZ);
            EnvMan.instance.m_windIntensity = 1f;
            game.Body.linearVelocity = new Vector3(0f, 0f, speed);
            game.Equip();
            game.Play(0.5f);
            Assert.Contains(input, game.Log);
        }

        [Fact]
        public void TheClosedCapesMeshIsRebuiltAtTheConfiguredRate()
        {
            using var game = new Session("[Performance]\nStoffMeshHz = 15\n");
            game.Equip();
            game.Play(1f);
            EnvMan.instance.m_windDir = Vector3.back;
            EnvMan.instance.m_windIntensity = 1f;
            Vector3[] last = Vertices(game, "SWC_Feathers_L04");
            int rebuilt = 0;
            // At 15 Hz over 120 frames, about 30 rebuilds are expected; the 28 to 32 range allows
            // for where the first rebuild falls, and the steady back wind makes every rebuild
            // change the mesh.
            game.Play(2f, () =>
            {
                Vector3[] now = Vertices(game, "SWC_Feathers_L04");
                if (!now.SequenceEqual(last)) { rebuilt++; }
                last = now;
            });
            Assert.InRange(rebuilt, 28, 32);
        }

        [Fact]
        public void MeasuringLogsTheCpuTimesEveryFiveSeconds()
        {
            using var game = new Session("[Performance]\nMessungAktiv = true\n");
            game.Equip();
            // Six seconds covers one five-second report.
            game.Play(6f);
            Assert.Contains("SWC Performance | Pin25 CPU avg=", game.Log);
            Assert.Contains("Display=10/10", game.Log);
        }

        [Fact]
        public void TheBodyGuardKeepsTheLowerCapeOffTheBack()
        {
            // With the guard on, the lower cape must sit more than 1 cm further back on average
            // than with it off.
            Assert.True(Rear("").Average() > Rear("[OptikTest]\nRueckenschutzAktiv = false\n").Average() + 0.01f);
        }

        [Fact]
        public void TheRestDrapeHangsTheHemAtTheConfiguredClearance()
        {
            // Setting RuheSaumAbstand to 0.45 must move the farthest hem vertex 0.17 m further
            // back than the default, within 1 cm.
            Assert.Equal(0.17f, Rear("[Pin25]\nRuheSaumAbstand = 0.45\n").Max() - Rear("").Max(), 0.01f);
        }

        [Fact]
        public void TheHemFluttersInASteadyWind()
        {
            // With no turbulence, any motion comes from the steady wind alone; after 3 s of
            // settling, some vertex must still move more than 5 mm within 0.2 s.
            using var game = new Session("[Pin25]\nTurbulenz = 0\n");
            game.Equip();
            EnvMan.instance.m_windDir = Vector3.back;
            EnvMan.instance.m_windIntensity = 1f;
            game.Play(3f);
            Vector3[] before = Vertices(game, "SWC_Feathers_L04");
            game.Play(0.2f);
            Assert.True(before.Zip(Vertices(game, "SWC_Feathers_L04"), (a, b) => (a - b).magnitude).Max() > 0.005f);
        }
    }
}
