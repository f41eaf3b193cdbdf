using System.Reflection;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using ROUK.Movement;
using ROUK.Style;
using ROUK.Weapons;
using UnityEngine;
using UnityEngine.Networking;

namespace ROUK.Survivor
{
    internal static class Hooks
    {
        /// <summary>
        /// Either setter may be null if the property changes; the ?.Invoke calls then skip the
        /// adjustment.
        /// </summary>
        private static readonly MethodInfo moveSpeedSetter = typeof(CharacterBody).GetProperty("moveSpeed")?.GetSetMethod(true);
        // non-public setter, invoked through reflection like moveSpeed's
        private static readonly MethodInfo armorSetter = typeof(CharacterBody).GetProperty("armor")?.GetSetMethod(true);

        public static void Init()
        {
            CoinChargeback.Init();
            V1StyleServer.Init();
            V1BloodPassives.Init();

            On.RoR2.CharacterMotor.PreMove += (orig, self, deltaTime) =>
            {
                // A V1 body with an active motor simulates its own movement.
                // Every other body keeps vanilla movement.
                if (V1Motor.instances.TryGetValue(self, out V1Motor motor) && motor && motor.enabled && motor.controlsMovement)
                {
                    // Returning here skips vanilla movement altogether for that frame.
                    motor.Simulate(deltaTime);
                    return;
                }
                orig(self, deltaTime);
            };

            // V1 never counts as sprinting for the camera.
            On.RoR2.CameraRigController.GenerateCameraModeContext += (On.RoR2.CameraRigController.orig_GenerateCameraModeContext orig, CameraRigController self, out RoR2.CameraModes.CameraModeBase.CameraModeContext result) =>
            {
                orig(self, out result);
                // Checks for V1 by the presence of V1Motor, the same test the other hooks use.
                if (result.targetInfo.body && result.targetInfo.body.GetComponent<V1Motor>())
                    result.targetInfo.isSprinting = false;
            };

            // V1's own armor is added on top of the body's final armor, and speed
            // gained above the level's base speed is halved.
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                // Runs after vanilla stats so the added armor and speed halving apply to final
                // values.
                orig(self);
                if (!self || !self.GetComponent<V1Motor>()) return;

                V1StyleStats style = self.GetComponent<V1StyleStats>();
                if (style && style.Armor > 0f)
                    armorSetter?.Invoke(self, new object[] { self.armor + style.Armor });

                // Level 1 gives just baseMoveSpeed; at level 3 it is base + 2 * levelMoveSpeed.
                float baseSpeed = self.baseMoveSpeed + self.levelMoveSpeed * (self.level - 1f);
                if (baseSpeed <= 0f || self.moveSpeed <= baseSpeed) return;
                // With base 7 and moveSpeed 11, the result is 7 + 4 * 0.5 = 9. Speed at or below
                // base stays unchanged.
                moveSpeedSetter?.Invoke(self, new object[] { baseSpeed + (self.moveSpeed - baseSpeed) * 0.5f });
            };

            // jump pads tell V1's motor before running as usual
            On.RoR2.JumpVolume.OnTriggerStay += (orig, self, other) =>
            {
                V1Motor motor = other ? other.GetComponent<V1Motor>() : null;
                // Tells the motor before orig runs, on every OnTriggerStay call while the collider
                // stays in the pad.
                if (motor) motor.OnJumpPad();
                orig(self, other);
            };

            // V1 ignores every non-standard aim type: it gets a request that isn't applied.
            On.RoR2.CameraTargetParams.RequestAimType += (orig, self, aimType) =>
                aimType != CameraTargetParams.AimType.Standard && self &&
                self.GetComponent<V1Motor>() ? new CameraTargetParams.AimRequest(aimType, null) : orig(self, aimType);
        }
    }
}
