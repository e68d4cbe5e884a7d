/*
 * Each test drives a Session through one feature of the plug-in and checks what it leaves in the
 * scene: the cape's placement and tint, the animator's states and their timings, the body's turn
 * and bank in flight, the closed cape held against a chest twist, the ClothBridge and Pin25 motion
 * of the feathers, and the restore on shutdown. Settings are passed to the Session as ini text,
 * and Play advances time, optionally running an action each step, as the velocity overrides do.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SkywingCape.Tests
{
    /// <summary>One test per job of DESIGN.md (job 1 is in LoadTests).</summary>
    public class JobTests
    {
        [Fact]
        public void WearingTheCapeShowsItTintedOnTheChestInsteadOfTheVanillaCape()
        {
            // The offsets, yaw, scale and feather brightness given here must show up unchanged on
            // the worn cape below.
            using var game = new Session("[OptikTest]\nOffsetY = 0.1\nOffsetZ = -0.05\nYaw = 90\nSkalierung = 1.5\nFederHelligkeit = 0.5\n");
            // A different cape item gives no animated cape and leaves the vanilla cape drawn.
            game.Equip("CapeLinen");
            game.Play(0.5f);
            Assert.Null(game.Cape);
            Assert.True(game.Vanilla.Single().enabled);

            game.Equip();
            game.Play(0.5f);
            Transform cape = game.Cape;
            Assert.Equal("Spine2", cape.parent.name);
            // OffsetY and OffsetZ appear directly as the cape's position in player space.
            Session.Near(new Vector3(0f, 0.1f, -0.05f), game.Player.transform.InverseTransformPoint(cape.position));
            Assert.Equal(90f, cape.eulerAngles.y, 0.01f);
            Assert.Equal(1.5f, cape.lossyScale.x, 0.001f);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            game.Feathers[0].GetPropertyBlock(block);
            Color tint = block.GetColor(Shader.PropertyToID("_Color"));
            // With FederHelligkeit at 0.5 the first feather renderer's property block must carry
            // this _Color.
            Session.Near(new Vector3(0.275f, 0.21f, 0.15f), new Vector3(tint.r, tint.g, tint.b));
            Assert.False(game.Vanilla.Single().enabled);
        }

        [Fact]
        public void WingsFollowTheFlightWithTheClipLengthsOfTheBundle()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            game.Drop(30f);
            game.Jump();
            // Right after the Jump the animator is in a transition to SWC_Open, which is over
            // within 0.15 s.
            Assert.True(game.InState("SWC_Open") && game.Animator.IsInTransition(0));
            game.Play(0.15f);
            Assert.False(game.Animator.IsInTransition(0));
            game.Play(0.55f);
            Assert.True(game.InState("SWC_Open"));
            // Timing: 0.15 + 0.55 = 0.70 s is still before the clip's end, and 0.80 s is past 0.75
            // but short of 0.9, so only the bundle's length makes this SWC_Glide.
            game.Play(0.1f); // the bundle's open clip lasts 0.75 s, the code's default 0.9 s
            Assert.True(game.InState("SWC_Glide"));

            game.Jump();
            Assert.True(game.InState("SWC_Flap"));
            game.Play(0.55f);
            Assert.True(game.InState("SWC_Flap"));
            // The same bracketing for the stroke: still SWC_Flap at 0.55 s, SWC_Glide by 0.65 s.
            game.Play(0.1f);
            Assert.True(game.InState("SWC_Glide"));

            game.Land();
            game.Play(1f / 60f);
            Assert.True(game.InState("SWC_Close"));
            // For the close clip: 1/60 + 1.05 ≈ 1.067 s is still SWC_Close, while about 1.167 s
            // reaches SWC_Closed.
            game.Play(1.05f);
            Assert.True(game.InState("SWC_Close"));
            game.Play(0.1f);
            Assert.True(game.InState("SWC_Closed"));
        }

        [Fact]
        public void FlyingTurnsTheBodyToTheHeadingBanksItSpreadsTheWingsAndLandingUndoesIt()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            game.Drop(30f);
            game.Jump();
            // Climbing sideways: no tilt, heading +X, the bank clamped to 30 degrees.
            game.Play(1.5f, () => game.Body.linearVelocity = new Vector3(5f, 3f, 0f));
            // The expected Euler angles are tilt 0 although the velocity climbs, yaw 90 for a
            // heading along +X, and a bank of 30 degrees.
            Session.Near(new Vector3(0f, 90f, 30f), game.Visual.localEulerAngles, 0.1f);
            Transform wing = game.Bone("SWC_Wing_L_01");
            // The wing bone must sit 20 degrees from a -70 degree turn about the forward axis.
            Assert.Equal(20f, Quaternion.Angle(Quaternion.AngleAxis(-70f, Vector3.forward), wing.localRotation), 0.5f);

            game.Land();
            game.Play(1f);
            // One second after landing the visual's rotation must be fully back to identity, not
            // just close to it.
            Assert.True(game.Visual.localRotation == Quaternion.identity);
        }

        [Fact]
        public void TheClosedCapeKeepsFacingForwardWhenTheChestTwists()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            Transform root = game.Bone("SWC_Cape_Root");
            Vector3 pivot = root.position;
            game.Bone("Spine2").localRotation = Quaternion.Euler(0f, 30f, 0f);
            game.Play(0.5f);
            // The chest turns 30 degrees, yet the cape's world yaw must stay at 0.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, game.Cape.eulerAngles.y), 0.01f);
            // The cape turns about its root, which stays where the twisted chest carries it.
            Session.Near(game.Bone("Spine2").position + Quaternion.Euler(0f, 30f, 0f) * (pivot - game.Bone("Spine2").position), root.position);
        }

        [Fact]
        public void ClothBridgeBendsTheClosedWingsAfterTheVanillaCapesHem()
        {
            // With Pin25 inactive, ClothBridge alone moves the closed wings, so at rest the tip
            // bone is exactly at identity.
            using var game = new Session("[Pin25]\nAktiv = false\n");
            game.Equip();
            game.Play(1f);
            Transform tip = game.Bone("SWC_Wing_L_04");
            Assert.True(tip.localRotation == Quaternion.identity);
            Renderer vanilla = game.Vanilla.Single();
            // Unlike the hiding in the animated tests, the vanilla cape stays enabled here and is
            // only kept from drawing.
            Assert.True(vanilla.enabled && vanilla.forceRenderingOff);
            // A chest twist turns the vanilla cape with the chest while the closed cape is turned
            // back against it; that is no swing.
            game.Bone("Spine2").localRotation = Quaternion.Euler(0f, 30f, 0f);
            game.Play(1f);
            // A twist alone must bend the tip by less than one degree.
            Assert.True(Quaternion.Angle(Quaternion.identity, tip.localRotation) < 1f);

            // A sudden forward speed gives the vanilla cape's cloth a horizontal acceleration to
            // swing against, and the tip must then bend by more than a degree.
            game.Play(0.5f, () => game.Body.linearVelocity = new Vector3(0f, 0f, 6f));
            Assert.True(Quaternion.Angle(Quaternion.identity, tip.localRotation) > 1f);
            Assert.Contains("SWC ClothBridge: Samples erstellt", game.Log);
        }

        [Fact]
        public void Pin25ShowsTheClosedFeathersAsDisplayMeshesThatTheWindMoves()
        {
            using var game = new Session();
            game.Equip();
            game.Play(2f);
            // Ten display meshes, the same count of feather meshes that the Pin25 data file must
            // declare.
            Assert.Equal(10, game.Displays.Length);
            // The feather renderers are all forced off while their display meshes are drawn
            // instead.
            Assert.All(game.Feathers, f => Assert.True(f.forceRenderingOff));
            MeshFilter hem = game.Bone("SWC_Feathers_L04").GetComponentInChildren<MeshFilter>();
            // The vertices getter returns a copy, so this array stays a snapshot of the still
            // mesh.
            Vector3[] still = hem.sharedMesh.vertices;

            EnvMan.instance.m_windDir = Vector3.back;
            EnvMan.instance.m_windIntensity = 1f;
            game.Play(1f);
            // At least one hem vertex must have moved more than 0.1 after a second of wind from
            // behind at full intensity.
            Assert.True(still.Zip(hem.sharedMesh.vertices, (a, b) => (a - b).magnitude).Max() > 0.1f);
            Assert.Contains("SWC Pin25 v0.13.1c: Laufzeit aktiv", game.Log);
        }

        [Fact]
        public void ShutdownInFlightRestoresTheBodyAndVanillaCapeAndUnloadsTheBundle()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            game.Drop(30f);
            game.Jump();
            game.Play(1f);
            // The body is turned in flight, so its restore on shutdown can be seen.
            Assert.False(game.Visual.localRotation == Quaternion.identity);
            // The bundle is the plug-in's own; only through it can the test see the unload.
            AssetBundle bundle = (AssetBundle)typeof(SkywingCapePlugin).Assembly.GetType("SkywingCape.SkywingCapeAnimatedVisual")
                .GetField("_bundle", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

            // Destroying the manager shuts the plug-in down while the player is still flying.
            Object.Destroy(game.Manager);
            game.Play(0.5f);
            Assert.Null(game.Cape);
            Assert.True(game.Visual.localRotation == Quaternion.identity);
            Assert.True(game.Vanilla.Single().enabled);
            // No asset names left means the bundle was unloaded.
            Assert.Empty(bundle.GetAllAssetNames());
        }
    }
}
