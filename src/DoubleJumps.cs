using System.Collections.Generic;

namespace Cymerio.AimTrainer;

/// <summary>
/// Double jump clips for the bots: rows of 7 values every 0.02 s, forward, up and side metres
/// from the take-off, forward speed, vertical speed, side speed and crouch (1 held).
/// The recordings are not to be had; these are worked out from a jump, a second jump at its top
/// and the fall back to the floor.
/// </summary>
internal static class DoubleJumps
{
    private const float Step = 0.02f, Gravity = 20f, JumpSpeed = 7f;

    public static readonly float[][] Clips =
    {
        Make(8.5f, 0f, 0.30f),
        Make(7f, 1.5f, 0.35f),
        Make(10f, -1f, 0.28f),
    };

    private static float[] Make(float forward, float side, float second)
    {
        var rows = new List<float>();
        float y = 0f, vy = JumpSpeed, t = 0f;
        var jumped = false;
        do
        {
            if (!jumped && t >= second) { vy = JumpSpeed; jumped = true; }
            rows.AddRange(new[] { forward * t, y, side * t, forward, vy, side, jumped && vy < 0f ? 1f : 0f });
            t += Step;
            y += vy * Step - 0.5f * Gravity * Step * Step;
            vy -= Gravity * Step;
        } while (y > 0f);
        rows.AddRange(new[] { forward * t, 0f, side * t, forward, vy, side, 0f });
        return rows.ToArray();
    }
}
