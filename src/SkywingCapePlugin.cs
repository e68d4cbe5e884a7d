using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SkywingCape
{
    [BepInPlugin("SkywingCape", "SkywingCape", "0.13.1")]
    public sealed class SkywingCapePlugin : BaseUnityPlugin
    {
        private const string CapeItem = "SkywingCape";
        private const float SweepDegrees = 20f;
        private const float NormalWingPitch = 0f;
        private const float RangeWingPitch = 12f;
        private static readonly FieldInfo ShoulderItemField =
            AccessTools.Field(typeof(VisEquipment), "m_shoulderItem");
        private bool flying;
        private float blend;

        private void Awake()
        {
            SkywingCapeAnimatedVisual.Initialize(Config, Logger);
        }

        /// <summary>
        /// Runs before the animator, so last frame's pose changes are undone before the new pose
        /// is written.
        /// </summary>
        private void Update()
        {
            SkywingCapeAnimatedVisual.RestoreRangePose();
        }

        private void LateUpdate()
        {
            Player player = Player.m_localPlayer;
            bool grounded = player == null || player.IsOnGround();
            // The first jump in the air spreads the wings; each further one is a stroke, held back
            // until the wings are open.
            if (!grounded && ZInput.GetButtonDown("Jump"))
            {
                if (flying && SkywingCapeAnimatedVisual.ReadyForStroke)
                {
                    SkywingCapeAnimatedVisual.NotifyFlap();
                }
                flying = true;
            }
            if (grounded) { flying = false; }
            SkywingCapeAnimatedVisual.Tick(player, flying);

            blend = Mathf.MoveTowards(blend, flying ? 1f : 0f,
                Time.deltaTime / SkywingCapeAnimatedVisual.OpeningDuration);
            float heading = 0f, pitch = 0f, bank = 0f;
            if (player != null)
            {
                float facing = player.transform.eulerAngles.y;
                Rigidbody body = player.GetComponent<Rigidbody>();
                Vector3 velocity = body != null ? body.linearVelocity : Vector3.zero;
                Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
                // Below 1 m/s the heading is the facing, so standing still never turns the body.
                heading = horizontal.magnitude < 1f ? facing
                    : Mathf.Atan2(horizontal.x, horizontal.z) * Mathf.Rad2Deg;
                pitch = Mathf.Clamp(-Mathf.Atan2(velocity.y, horizontal.magnitude) * Mathf.Rad2Deg,
                    0f, 45f);
                bank = Mathf.Clamp(Mathf.DeltaAngle(heading, facing), -30f, 30f);
            }
            SkywingCapeAnimatedVisual.ApplyRangePose(player, blend, pitch, SweepDegrees, heading,
                bank, NormalWingPitch, RangeWingPitch);
            SkywingCapeAnimatedVisual.ApplyClosedShoulderYaw(player);
        }

        private void OnDestroy()
        {
            SkywingCapeAnimatedVisual.Shutdown();
        }

        /// <summary>
        /// The shoulder slot holds the cape item when its prefab name is the cape's.
        /// </summary>
        internal static bool HasOurCape(Player player)
        {
            VisEquipment visEquipment = player.GetComponent<VisEquipment>();
            return visEquipment != null && ShoulderItemField != null
                && ShoulderItemField.GetValue(visEquipment) as string == CapeItem;
        }
    }
}
