/*
 * Checks the flight state machine and the flight pose through a Session. A second jump pressed
 * while the wings are still opening keeps the animator in SWC_Open until the opening finishes, and
 * then it reaches SWC_Glide. A fall pitches the Visual child 45 degrees, and a slow sideways drift
 * leaves its local yaw at zero, so the player's own 60 degree facing is kept.
 */
using UnityEngine;
using Xunit;

namespace SkywingCape.Tests
{
    /// <summary>The start's flight state and flight pose.</summary>
    public class PluginTests
    {
        [Fact]
        public void AStrokeIsHeldBackUntilTheWingsAreOpen()
        {
            using var game = new Session();
            game.Equip();
            game.Play(0.5f);
            game.Drop(30f);
            game.Jump();
            game.Play(0.2f);
            // This second jump arrives 0.2 s into the opening, so the animator must still be in
            // SWC_Open instead of starting a stroke.
            game.Jump();
            Assert.True(game.InState("SWC_Open"));
            game.Play(0.6f);
            Assert.True(game.InState("SWC_Glide"));
        }

        [Fact]
        public void FallingTiltsTheBodyAtMost45DegreesAndASlowDriftKeepsItsFacing()
        {
            using var game = new Session();
            game.Player.transform.rotation = Quaternion.Euler(0f, 60f, 0f);
            game.Equip();
            game.Play(0.5f);
            game.Drop(30f);
            game.Jump();
            // A drift under 1 m/s leaves the heading at the facing.
            game.Play(1f, () => game.Body.linearVelocity = new Vector3(0.5f, game.Body.linearVelocity.y, 0f));
            // A local yaw of 0 means Visual keeps the player's 60 degree heading instead of
            // turning toward the +x drift.
            Session.Near(new Vector3(45f, 0f, 0f), game.Visual.localEulerAngles, 0.1f);
        }
    }
}
