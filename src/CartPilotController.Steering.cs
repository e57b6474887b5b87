using UnityEngine;
using Photon.Pun;

namespace CartPilot
{
    internal partial class CartPilotController : MonoBehaviourPun
    {
        // Turning, speed control and the stairs lift.
        private void Steer(Vector3 target, float speed)
        {
            var to = PathPlanner.Flat(target - transform.position);
            if (to.sqrMagnitude < 0.0001f) return;
            to.Normalize();

            // The cart drives either end first; switch ends with some hysteresis so it doesn't
            // flip back and forth around the sideways case.
            var fwd = PathPlanner.Flat(transform.forward).normalized;
            float angle = Vector3.Angle(fwd, to);
            // Flips to the rear end past 120 degrees and back only under 60, so anything in
            // between keeps the current end.
            if (facingBack ? angle < 60f : angle > 120f)
                facingBack = !facingBack;
            float err = Vector3.SignedAngle(facingBack ? -fwd : fwd, to, Vector3.up);
            // Gain of 6 per radian, capped at ±4 rad/s before SetYawRate applies its own limits.
            SetYawRate(Mathf.Clamp(err * Mathf.Deg2Rad * 6f, -4f, 4f));

            // Full speed up to 25 degrees off heading, none from 75 on.
            float align = Mathf.Clamp01(1f - (Mathf.Abs(err) - 25f) / 50f);
            commandedSpeed = speed * align;
            ApplyVelocity(to * commandedSpeed);
        }

        private void SetYawRate(float yawRate)
        {
            float speed = PathPlanner.Flat(rb.velocity).magnitude;
            // Longer carts and faster carts turn slower.
            float max = Mathf.Min(1.5f / Mathf.Max(0.5f, Shape.HalfLength), 3f / Mathf.Max(0.1f, speed));
            yawRate = Mathf.Clamp(yawRate, -max, max);
            // The yaw rate changes by at most 2.5 rad/s each second, so turns ease in and out.
            yawCmd = Mathf.MoveTowards(yawCmd, yawRate, 2.5f * Time.fixedDeltaTime);
            // Pitch and roll rates are set to zero each time yaw is written.
            rb.angularVelocity = new Vector3(0f, yawCmd, 0f);
        }

        private void ApplyVelocity(Vector3 horizontal)
        {
            var vNow = rb.velocity;
            // Quicker speed changes on stairs, where the cart would otherwise lose speed on the
            // steps.
            float accel = state == State.Driving && StairsNear(1.5f) ? 30f : 10f;
            var flat = Vector3.MoveTowards(new Vector3(vNow.x, 0f, vNow.z), horizontal, accel * Time.fixedDeltaTime);
            // Vertical velocity is left to gravity and the stairs assist.
            rb.velocity = new Vector3(flat.x, vNow.y, flat.z);
        }

        // Going up stairs: climb at the rate the current segment rises, and optionally take
        // part of the weight (cart plus load) off.
        private void StairsAssist()
        {
            var a = path[seg].Pos;
            var b = path[Mathf.Min(seg + 1, path.Count - 1)].Pos;
            float run = PathPlanner.Flat(b - a).magnitude;
            if (b.y <= a.y + 0.05f || run < 0.05f) return;

            // Example: 1 m/s over a segment rising 0.5 m in 2 m gives 0.25 m/s upward.
            float climb = commandedSpeed * (b.y - a.y) / run;
            // Upward speed is only ever raised here, never lowered.
            if (rb.velocity.y < climb)
                rb.velocity = new Vector3(rb.velocity.x, climb, rb.velocity.z);

            if (Cfg.StairsUpAssist.Value <= 0f) return;
            float mass = rb.mass;
            foreach (var it in cart.itemsInCart)
                if (it != null && it.rb != null)
                    mass += it.rb.mass;
            // The configured fraction of the weight of the cart plus its load, pushed upward.
            rb.AddForce(Vector3.up * (Cfg.StairsUpAssist.Value * mass * -Physics.gravity.y));
        }
    }
}
