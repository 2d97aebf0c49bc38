/*
 * Engine-independent flight logic: small structs keep the previous frame's button state to turn
 * held buttons into presses, and BirdFlight computes pitch, landing checks and speeds, with NaN,
 * infinity and out-of-range inputs clamped to safe values.
 */
using System;

namespace HearthBird.Core
{
    public struct BirdSprint
    {
        private bool held, sprinting, toggleMode;
        /// <summary>
        /// Held mode sprints while the button is down; toggle mode flips on each new press. While
        /// input is blocked, sprint is off but the button state is still tracked, so a key held
        /// when input returns does not flip it, and switching modes also clears sprint.
        /// </summary>
        public bool Update(bool pressed, bool toggle, bool canInput)
        {
            if (!canInput) { held = pressed; sprinting = false; toggleMode = toggle; return false; }
            if (toggleMode != toggle) sprinting = false;
            if (toggle)
            {
                if (pressed && !held) sprinting = !sprinting;
            }
            else sprinting = pressed;
            held = pressed;
            toggleMode = toggle;
            return sprinting;
        }
    }

    public struct BirdJump
    {
        private bool keyboardHeld, confirmationHeld;
        // The physical A is the confirming input that opened radial/settings UI.
        public void Arm(bool heldConfirmation) { keyboardHeld = false; confirmationHeld = heldConfirmation; }
        /// <summary>
        /// Fires on a new keyboard press or on the game's own jump edge; the gamepad edge is
        /// ignored until the confirmation button armed by Arm has been released once.
        /// </summary>
        public bool Update(bool keyboard, bool gamepad, bool nativeEdge, bool canInput)
        {
            if (!gamepad) confirmationHeld = false;
            bool fired = canInput && ((keyboard && !keyboardHeld) || (nativeEdge && !confirmationHeld));
            keyboardHeld = keyboard;
            return fired;
        }
    }

    public static class BirdFlight
    {
        public const float NominalSpeed = 12f, TakeoffSpeed = 4f, MaximumSpeed = 22f, SprintMultiplier = 1.5f;
        public const float PitchSpeedAdjustment = .25f;
        public const float Acceleration = 10f, Deceleration = 4f, TurnDegrees = 100f, Skin = .04f;

        /// <summary>
        /// The look value is clamped to ±0.64 before the arcsine, so pitch stays within about ±0.69
        /// radians.
        /// </summary>
        public static float Pitch(float lookY) => (float)Math.Asin(Math.Max(-.64f, Math.Min(.64f, lookY)));

        /// <summary>
        /// Landing needs more than 0.45 s in the air, ground contact, and either an explicit
        /// landing or a heading below 0.12.
        /// </summary>
        public static bool CanLand(float airborneFor, bool contact, float verticalHeading, bool landing) =>
            airborneFor > .45f && contact && (landing || verticalHeading < .12f);

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static float BoundedSpeed(float speed) => Finite(speed) ? Math.Max(0f, Math.Min(MaximumSpeed, speed)) : 0f;

        public static float TargetSpeed(float verticalHeading, bool sprint)
        {
            // Heading is scaled so ±0.64 maps to ±1. Example: heading −0.64 gives 12 × 1.25 = 15,
            // or 22.5 capped to 22 with sprint; +0.64 gives 9, or 13.5 with sprint.
            float vertical = Finite(verticalHeading) ? Math.Max(-1f, Math.Min(1f, verticalHeading / .64f)) : 0f;
            // Pitching downward briefly adds speed and upward briefly removes it.
            return BoundedSpeed(NominalSpeed * (sprint ? SprintMultiplier : 1f) * (1f - PitchSpeedAdjustment * vertical));
        }

        public static float StepSpeed(float current, float verticalHeading, bool sprint, float dt)
        {
            current = BoundedSpeed(current);
            if (!Finite(dt) || dt <= 0f) return current;
            float target = TargetSpeed(verticalHeading, sprint);
            // Speeds up faster than it slows down. Example: current 4, target 12, dt 0.1 gives a
            // step of 1.0, so the result is 5.
            float step = (target > current ? Acceleration : Deceleration) * dt;
            return target > current ? Math.Min(target, current + step) : Math.Max(target, current - step);
        }

        public static float SweptSpeed(float speed, float dt, float? obstacleDistance)
        {
            speed = BoundedSpeed(speed);
            if (dt <= 0f || !Finite(dt)) return 0f;
            if (obstacleDistance == null) return speed;
            if (float.IsNaN(obstacleDistance.Value)) return 0f;
            // Caps speed so one step stops Skin short of the obstacle. Example: distance 1.04, dt
            // 0.1 allows (1.04 − 0.04) / 0.1 = 10, so 12 becomes 10; a distance below Skin gives
            // 0.
            return Math.Max(0f, Math.Min(speed, (obstacleDistance.Value - Skin) / dt));
        }
    }

    public struct BirdToggleInput
    {
        private bool held;
        public bool Update(bool pressed, bool canInput)
        {
            // The press edge is tracked even while input is blocked, so a press made then is used
            // up and does not fire later.
            bool fired = pressed && !held;
            held = pressed; return fired && canInput;
        }
    }
}
