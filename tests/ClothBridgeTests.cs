/*
 * Checks that ClothBridge leaves the wing bones still when the vanilla cape cannot drive them: the
 * vanilla renderer's mesh is swapped for a flat strip, and the warning logged depends on the
 * strip's mesh name.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SkywingCape.Tests
{
    /// <summary>ClothBridge: the wing bones after the vanilla cape's engine cloth.</summary>
    public class ClothBridgeTests
    {
        [Theory]
        [InlineData("MageCape", "SWC ClothBridge: keine sauberen Saumgruppen gefunden")]
        [InlineData("Cloak", "SWC ClothBridge: MageCape-Renderer nicht gefunden")]
        public void WithoutAUsableVanillaCapeTheWingsStayStill(string meshName, string warning)
        {
            // Pin25 is set inactive, as in the ClothBridge job test, so that no other simulation
            // moves the wing bones.
            using var game = new Session("[Pin25]\nAktiv = false\n");
            game.Equip();
            SkinnedMeshRenderer vanilla = (SkinnedMeshRenderer)game.Vanilla.Single();
            // A strip two vertices wide: its hem has three vertices a side.
            Mesh strip = new Mesh { name = meshName };
            // Integer division makes i / 2 a row index from 0 to 9, so the 20 vertices form ten
            // rows alternating x between -0.3 and 0.3; for example i = 19 gives row 9 and y = 1.45
            // - 9 / 9 = 0.45, the lowest row.
            strip.vertices = Enumerable.Range(0, 20).Select(i => new Vector3(i % 2 == 0 ? -0.3f : 0.3f, 1.45f - i / 2 / 9f, -0.14f)).ToArray();
            // Every vertex is weighted fully to bone 0, so the strip follows a single bone of the
            // vanilla cape's bind poses.
            strip.boneWeights = strip.vertices.Select(v => new BoneWeight { weight0 = 1f }).ToArray();
            strip.bindposes = vanilla.sharedMesh.bindposes;
            strip.RecalculateBounds();
            vanilla.sharedMesh = strip;
            game.Play(1f);
            // A forward speed of 6 for half a second bends the tips in the job test; here the tip
            // must stay at identity because the bridge gave up.
            game.Play(0.5f, () => game.Body.linearVelocity = new Vector3(0f, 0f, 6f));
            Assert.Contains(warning, game.Log);
            Assert.True(game.Bone("SWC_Wing_L_04").localRotation == Quaternion.identity);
        }
    }
}
