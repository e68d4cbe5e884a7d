/*
 * Runs whole game sessions through the animated cape: each test equips the cape, advances time
 * with Play, then changes something and checks the cape instance, its parent bone, the vanilla
 * cape renderers and the state of the wing animator. Half a second of play after Equip is what
 * every test allows before it expects the cape to exist. The flight tests first Drop the player 30
 * units (1 for the landing test) so that a Jump opens the wings in the air.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkywingCape.Tests
{
    /// <summary>The animated cape: its instance, anchoring, vanilla cape and state machine.</summary>
    public class AnimatedVisualTests
    {
        /// <summary>
        /// Each way of taking the cape away must leave it destroyed within 0.1 s: an empty Equip
        /// unequips, zero health kills the player, and the OptikTest Aktiv setting switches the
        /// feature off.
        /// </summary>
        [Theory]
        [InlineData("unequip")]
        [InlineData("die")]
        [InlineData("switch off")]
        public void TakingTheCapeAwayRemovesItAndDrawsTheVanillaCapeAgain(string how)
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            Assert.NotNull(game.Cape);
            if (how == "unequip") { game.Equip(""); }
            if (how == "die") { game.Player.SetHealth(0f); }
            if (how == "switch off") { game.Set("OptikTest", "Aktiv", false); }
            game.Play(0.1f);
            Assert.Null(game.Cape);
            // Both flags are checked because the vanilla cape can be hidden either way: disabled
            // here while Pin25 runs, or kept enabled with rendering forced off in the ClothBridge
            // job test.
            Assert.All(game.Vanilla, r => Assert.True(r.enabled && !r.forceRenderingOff));
        }

        [Fact]
        public void SwitchingOffTheHidingWhileWornDrawsTheVanillaCapeAgain()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            Assert.False(game.Vanilla.Single().enabled);
            game.Set("OptikTest", "VanillaUmhangAusblenden", false);
            game.Play(0.1f);
            Assert.True(game.Vanilla.Single().enabled);
            Assert.NotNull(game.Cape);
        }

        [Fact]
        public void AChestBoneFoundLateTakesTheCapeFromThePlayerRoot()
        {
            using var game = new Session();
            game.Equip();
            SkinnedMeshRenderer[] skins = game.Player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Transform[][] bones = skins.Select(s => s.bones).ToArray();
            // With every bone list emptied there is no chest bone to find, so the cape must attach
            // to the player root; the arrays are kept so they can be put back.
            foreach (SkinnedMeshRenderer skin in skins) { skin.bones = new Transform[0]; }
            game.Play(0.5f);
            Assert.Contains("SWC Animation: Instanz erzeugt; Befestigung=Player-Fallback", game.Log);
            Assert.Equal("Player", game.Cape.parent.name);

            for (int i = 0; i < skins.Length; i++) { skins[i].bones = bones[i]; }
            // Once the bones are restored, a second of play lets the late binding move the cape to
            // Spine2, and its position in player space stays at the origin, as it was under the
            // root.
            game.Play(1f);
            Assert.Contains("SWC Animation: spaete Brustknochen-Bindung: Spine2", game.Log);
            Assert.Equal("Spine2", game.Cape.parent.name);
            Session.Near(Vector3.zero, game.Player.transform.InverseTransformPoint(game.Cape.position));
        }

        [Fact]
        public void AStrokeWhileFlappingStartsTheFlapAgain()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            // A 30-unit drop gives room to fly: the first Jump opens the wings, 0.8 s later the
            // second starts a stroke, and 0.4 s into that stroke the third must begin a new
            // transition.
            game.Drop(30f);
            game.Jump();
            game.Play(0.8f);
            game.Jump();
            game.Play(0.4f);
            game.Jump();
            Assert.True(game.Animator.IsInTransition(0));
            game.Play(0.4f); // past the first stroke's end
            Assert.True(game.InState("SWC_Flap"));
            game.Play(0.25f);
            Assert.True(game.InState("SWC_Glide"));
        }

        [Fact]
        public void LandingWhileTheWingsOpenClosesThem()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            // A drop of only 1 unit lands the player within 0.5 s, while the wings are still
            // opening.
            game.Drop(1f);
            game.Jump();
            game.Play(0.5f);
            Assert.True(game.Player.IsOnGround());
            Assert.True(game.InState("SWC_Close"));
            game.Play(1.2f);
            Assert.True(game.InState("SWC_Closed"));
        }
    }
}
