using HarmonyLib;
using UnityEngine;

namespace Cymerio.Duels;

/// <summary>Knock moves a hit player two ways: the horizontal part goes into the custom-force impulse,
///  the vertical part into the controller's move direction, with a small lift off the ground first.</summary>
internal static class Knock
{
    /// <summary>
    /// Reaches the custom force's private impact vector by field reference, for both reading and
    /// writing.
    /// </summary>
    private static readonly AccessTools.FieldRef<CustomAddForce, Vector3> Impact =
        AccessTools.FieldRefAccess<CustomAddForce, Vector3>("impact");
    private static void SetImpact(CustomAddForce f, Vector3 v) => Impact(f) = v;

    /// <summary>
    /// With replace set, the existing horizontal impulse and vertical speed are dropped before
    /// adding v. Without it, v is added on top.
    /// </summary>
    public static void Launch(FirstPersonController p, Vector3 v, bool replace)
    {
        if (p == null) return;
        var f = p.customForceScript != null ? p.customForceScript : p.GetComponent<CustomAddForce>();
        if (f != null && Impact != null)
        {
            var imp = replace ? Vector3.zero : Impact(f);
            // The impulse only ever carries horizontal motion. The vertical part goes into
            // moveDirection instead.
            imp.y = 0f;
            imp += new Vector3(v.x, 0f, v.z);
            SetImpact(f, imp);
        }
        // Upward parts of 0.3 or less are ignored, so a flat hit never lifts.
        if (v.y > 0.3f)
        {
            var cc = p.characterController;
            // A grounded controller is moved up a little first, so its next move no longer starts
            // touching the ground.
            if (cc != null && cc.enabled && cc.isGrounded) cc.Move(Vector3.up * 0.08f);
            // A falling speed is dropped rather than subtracted. For example, with y = -5 and v.y
            // = 8 the result is 8, while with y = 3 it is 11.
            p.moveDirection = new Vector3(p.moveDirection.x, (replace ? 0f : Mathf.Max(p.moveDirection.y, 0f)) + v.y, p.moveDirection.z);
        }
    }

    /// <summary>The player's custom-force component.</summary>
    private static CustomAddForce ForceOf(FirstPersonController p)
        => p.customForceScript != null ? p.customForceScript : p.GetComponent<CustomAddForce>();

    /// <summary>Scales the horizontal part of the impulse by <paramref name="keep"/>.</summary>
    public static void Scale(FirstPersonController p, float keep)
    {
        var f = p != null ? ForceOf(p) : null;
        if (f == null || Impact == null) return;
        var imp = Impact(f);
        // Only the horizontal part is scaled. For example, keep 0.5 halves a 10 m/s push to 5.
        SetImpact(f, new Vector3(imp.x * keep, imp.y, imp.z * keep));
    }

    /// <summary>Bend the flying body toward <paramref name="wish"/> by at most <paramref name="degrees"/> per
    ///  tick — strafing curves the air impulse instead of joining it. Small pushes bend freely; a push that
    ///  goes the other way is cut by <paramref name="brake"/> instead.</summary>
    public static void Steer(FirstPersonController p, Vector3 wish, float degrees, float brake)
    {
        var f = p != null ? ForceOf(p) : null;
        if (f == null || Impact == null) return;
        var imp = Impact(f); var h = new Vector3(imp.x, 0f, imp.z);
        float m = h.magnitude;
        if (m < 0.5f) return;                                   // already slowed: leave to walking/landing
        float a = Vector3.Angle(h, wish);
        // Beyond 150 degrees the push is not turned. It is scaled by 1 - brake, and a brake of 1
        // or more stops it.
        if (a > 150f) h *= Mathf.Max(0f, 1f - brake);           // hard reversal: the push loses force
        else if (a > 1f)
        {
            // A magnitude delta of 0 keeps the speed at m while only the direction turns.
            h = Vector3.RotateTowards(h, wish * m, Mathf.Min(a, degrees) * Mathf.Deg2Rad, 0f);
            float into = Vector3.Dot(h, wish);
            // For a unit-length wish, this removes brake times the part of the push that still
            // points backward after the limited turn.
            if (into < 0f) h -= wish * into * Mathf.Min(1f, brake);  // damp the part pushing against the wish
        }
        SetImpact(f, new Vector3(h.x, imp.y, h.z));
    }

    /// <summary>Launch whose horizontal part only tops the impulse up to at most <paramref name="cap"/> m/s
    ///  along the launch direction; the vertical part is applied in full.</summary>
    public static void LaunchCapped(FirstPersonController p, Vector3 v, float cap)
    {
        var f = p != null ? ForceOf(p) : null; var xz = new Vector3(v.x, 0f, v.z);
        // With no horizontal part or no impulse to read, this is a plain additive launch.
        if (f == null || Impact == null || xz.sqrMagnitude < 0.0001f) { Launch(p, v, false); return; }
        var imp = Impact(f); var d = xz.normalized;
        float along = Vector3.Dot(new Vector3(imp.x, 0f, imp.z), d);
        // Tops up only to the cap, never by more than the launch itself and never negatively. For
        // example, with cap 10, along 7 and |xz| 6, add is 3. With along ≥ 10, only the vertical
        // part applies.
        float add = Mathf.Min(xz.magnitude, Mathf.Max(0f, cap - along));
        Launch(p, d * add + Vector3.up * v.y, false);
    }
}

/// <summary>The Foundry — an old steel mill with two mirrored halves. The furnace stands once in the
///  middle; every other part is written for one half and turned by <see cref="MapDraw"/> for k = 0 and 2.</summary>
internal static class FoundryMap
{
    /// <summary>
    /// The floor spans 60 × 44, centred on the origin.
    /// </summary>
    public const float HalfX = 30f, HalfZ = 22f;
    public const float WallH = 12f, Ceiling = 18f;
    private const float Walk = 4.5f;

    /// <summary>
    /// These indices select entries in both Palette and Skins, so all three must keep the same
    /// order and count (16).
    /// </summary>
    public const int Floor = 0, Wall = 1, Steel = 2, Dark = 3, Molten = 4, Brick = 5, Yellow = 6, Wood = 7,
                     Glass = 8, Rust = 9, Roof = 10, Hazard = 11, Plate = 12, Belt = 13, Office = 14, Grating = 15;

    public static void Build(IMapSink sink)
    {
        // Every MapDraw call draws into this sink. The finally block clears it even if a part
        // throws.
        MapDraw.S = sink;
        try
        {
            // The floor slab runs from -1 to 0, so its top is at height 0, where the ground spawns
            // stand.
            MapDraw.B(0, -HalfX, -1f, -HalfZ, HalfX, 0f, HalfZ, Floor);
            MapDraw.Boundary(HalfX, HalfZ, WallH, Ceiling, Wall);
            Furnace();
            // Each half is written for z < 0. k = 2 produces the other half, mirrored through the
            // centre, as the paired spawns show.
            for (int k = 0; k <= 2; k += 2) { RoofHalf(k); Catwalk(k); Bridge(k); OfficeRoom(k); Machines(k); }
        }
        finally { MapDraw.S = null; }
    }

    /// <summary>Roof of one half: the ceiling slab, trusses and posts, two cross beams and a row of
    ///  windows high on the long wall.</summary>
    private static void RoofHalf(int k)
    {
        // Covers z -23..0 only; the turned half covers the rest. It overhangs each end wall by 1.
        MapDraw.B(k, -HalfX - 1f, WallH, -23f, 31f, 12.4f, 0f, Roof);
        // Posts sit at x = -25, -15 … 25. The 25.1 bound absorbs float drift from repeated adding.
        for (float x = -25f; x <= 25.1f; x += 10f)
        {
            MapDraw.B(k, x - 0.2f, 11.2f, -HalfZ, x + 0.2f, WallH, 0f, Steel);
            MapDraw.B(k, x - 0.3f, 0f, -13.3f, x + 0.3f, 11.2f, -12.7f, Steel);
        }
        foreach (var z in new[] { -12f, -4f }) MapDraw.B(k, -HalfX, 11.5f, z - 0.15f, HalfX, WallH, z + 0.15f, Steel);
        // Windows start at x = -26, -18 … 22, each 5 wide. They straddle the wall plane, forming a
        // thin pane.
        for (float x = -26f; x < 26f; x += 8f) MapDraw.B(k, x, 8.5f, -HalfZ - 0.02f, x + 5f, 10.5f, -HalfZ + 0.03f, Glass);
    }

    private static void Furnace()
    {
        // Drawn once with k = 0 because it is symmetric about the centre.
        MapDraw.B(0, -4f, 0f, -3f, 4f, 6f, 3f, Brick);
        MapDraw.B(0, -4.3f, 6f, -3.3f, 4.3f, 6.4f, 3.3f, Dark);
        MapDraw.B(0, -1.5f, 6.4f, -1.5f, 1.5f, 15f, 1.5f, Brick);
        for (int k = 0; k <= 2; k += 2)
        {
            // A molten channel runs from the furnace face at x = 4 to the rust trough at 12..14.2,
            // with a hazard strip on each side.
            MapDraw.B(k, 4.0f, 0.8f, -1f, 4.05f, 2.2f, 1f, Molten);
            MapDraw.B(k, 4.0f, 0f, -0.9f, 12f, 0.2f, -0.6f, Hazard);
            MapDraw.B(k, 4.0f, 0f, 0.6f, 12f, 0.2f, 0.9f, Hazard);
            MapDraw.B(k, 4.0f, 0f, -0.6f, 12f, 0.08f, 0.6f, Molten);
            MapDraw.B(k, 12f, 0f, -1.2f, 14.2f, 1.6f, 1.2f, Rust);
            MapDraw.B(k, 12.1f, 1.6f, -1.1f, 14.1f, 1.62f, 1.1f, Molten);
            MapDraw.B(k, 2.5f, 6.4f, -2.6f, 3.1f, WallH, -2f, Dark);
        }
    }

    private static void Catwalk(int k)
    {
        const float z = -19.5f;
        // The deck runs from z = -22 to -19.5, 0.3 thick, with its top at catwalk height.
        MapDraw.B(k, -28f, Walk - 0.3f, z - 2.5f, 20f, Walk, z, Grating);
        // The rail gaps are deliberate. -28..-26.5 leaves the west landing open, -14.2..-12.2
        // meets the bridge, and 12.2..14.2 meets the east stair landing.
        MapDraw.RailX(k, -26.5f, -14.2f, z + 0.05f, Walk, Yellow);
        MapDraw.RailX(k, -12.2f, 12.2f, z + 0.05f, Walk, Yellow);
        MapDraw.RailX(k, 14.2f, 20f, z + 0.05f, Walk, Yellow);
        // Posts stand at x = -27 … 15 every 6. The next step, 21, passes the 19.1 bound.
        for (float x = -27f; x <= 19.1f; x += 6f) MapDraw.B(k, x - 0.12f, 0f, z - 0.32f, x + 0.12f, Walk - 0.3f, z - 0.08f, Steel);
        MapDraw.B(k, -30f, Walk - 0.3f, z, -27f, Walk, z + 1.9f, Grating);
        MapDraw.B(k, -28f, Walk - 0.3f, z - 2.5f, -27f, Walk, z, Grating);
        // Both stairs climb from the floor to landings centred at z = -18.5, inside the 1.9-deep
        // landing strips.
        MapDraw.Stairs(k, new Vector3(-20f, 0f, z + 1f), new Vector3(-27f, Walk, z + 1f), 1.4f, Steel);
        MapDraw.B(k, 12f, Walk - 0.3f, z, 13f, Walk, z + 1.9f, Grating);
        MapDraw.Stairs(k, new Vector3(5f, 0f, z + 1f), new Vector3(12f, Walk, z + 1f), 1.4f, Steel);
    }

    private static void Bridge(int k)
    {
        const float x = -14.2f, w = 2f;
        // Spans z ±19.5, reaching the catwalk on this side and the turned catwalk opposite.
        MapDraw.B(k, x, Walk - 0.3f, -19.5f, x + w, Walk, 19.5f, Grating);
        MapDraw.RailZ(k, -19.5f, 19.5f, x + 0.05f, Walk, Yellow);
        MapDraw.RailZ(k, -19.5f, 19.5f, x + w - 0.05f, Walk, Yellow);
        // Hangers at -12 and -4 line up with this half's roof cross beams. Those at 4 and 12 line
        // up with the turned half's beams.
        foreach (var t in new[] { -12f, -4f, 4f, 12f })
        {
            MapDraw.B(k, x - 0.1f, 4f, t - 0.15f, x + w + 0.1f, Walk - 0.3f, t + 0.15f, Dark);
            MapDraw.B(k, x - 0.1f, Walk - 0.3f, t - 0.03f, x - 0.04f, 12f, t + 0.03f, Dark);
            MapDraw.B(k, x + w - 0.04f, Walk - 0.3f, t - 0.03f, x + w + 0.1f, 12f, t + 0.03f, Dark);
        }
    }

    /// <summary>The office: a walled corner room with door and window openings, its roof a railed
    ///  grating deck at catwalk height.</summary>
    private static void OfficeRoom(int k)
    {
        var zC = -15.25f;
        // After the material come two openings, each given as a span along the wall and a height
        // span. The one starting at height 0 reaches the floor.
        MapDraw.WallX(k, 20f, HalfX, zC, zC + 0.25f, 0f, 4.2f, Office, 22f, 26.5f, 1.1f, 2.6f, 27.5f, 28.8f, 0f, 2.4f);
        MapDraw.WallZ(k, -22f, zC, 20f, 20.25f, 0f, 4.2f, Office, -21f, -19.6f, 0f, 2.4f, -18.5f, -16f, 1.1f, 2.6f);
        // The office roof deck sits flush with the catwalk's end at x = 20, so the two join.
        MapDraw.B(k, 20f, Walk - 0.3f, -22f, HalfX, Walk, zC + 0.25f, Grating);
        MapDraw.RailX(k, 20f, HalfX, zC + 0.3f, Walk, Yellow);
        // The rail starts at z = -19.5, leaving the side facing the catwalk open.
        MapDraw.RailZ(k, -19.5f, zC + 0.25f, 19.95f, Walk, Yellow);
        MapDraw.B(k, 23f, 0f, -21.5f, 25.5f, 0.8f, -20.5f, Wood);
        MapDraw.B(k, 28.6f, 0f, -21.6f, 29.6f, 2f, -19.6f, Steel);
    }

    /// <summary>Ground level: two press beds, the conveyor with its crates, two plate stacks, crate
    ///  piles, low posts, two drums, a metal heap and a forklift.</summary>
    private static void Machines(int k)
    {
        Press(k, -22.5f, -10.5f); Press(k, -9.5f, -10.5f);
        MapDraw.B(k, 8f, 0.7f, -7.2f, 24f, 1f, -6f, Belt);
        for (float x = 8.5f; x < 24f; x += 3f) MapDraw.B(k, x, 0f, -7.1f, x + 0.2f, 0.7f, -6.1f, Steel);
        foreach (var x in new[] { 10f, 15f, 20.5f }) MapDraw.B(k, x, 1f, -7.1f, x + 1.1f, 1.9f, -6.1f, Wood);
        MapDraw.B(k, 24f, 0f, -7.6f, 26f, 2.4f, -5.6f, Dark);
        // Layers are 0.18 thick on a 0.2 pitch, so seven plates top out at 1.38.
        for (int i = 0; i < 7; i++) MapDraw.B(k, 18f, i * 0.2f, -12f, 21f, i * 0.2f + 0.18f, -10f, Plate);
        for (int i = 0; i < 4; i++) MapDraw.B(k, -17f, i * 0.2f, -5.5f, -14.5f, i * 0.2f + 0.18f, -3.5f, Plate);
        MapDraw.B(k, -12.6f, 0f, -8.6f, -11.4f, 1.2f, -7.4f, Wood);
        MapDraw.B(k, -11.3f, 0f, -8.6f, -10.1f, 1.2f, -7.4f, Wood);
        // The third crate rests on the two below, at 1.2.
        MapDraw.B(k, -12f, 1.2f, -8.4f, -10.8f, 2.4f, -7.2f, Wood);
        MapDraw.B(k, 26f, 0f, -4.5f, 27.2f, 1.2f, -3.3f, Wood);
        MapDraw.B(k, 27.3f, 0f, -4.5f, 28.5f, 1.2f, -3.3f, Wood);
        foreach (var xz in new[] { new Vector2(-2.5f, -17f), new Vector2(-1.7f, -17f), new Vector2(-2.1f, -16.2f), new Vector2(15.5f, -16.5f) })
            MapDraw.B(k, xz.x - 0.3f, 0f, xz.y - 0.3f, xz.x + 0.3f, 0.9f, xz.y + 0.3f, Rust);
        Drum(k, -25f, -1.8f, 0.95f, 1.5f);
        Drum(k, -22.8f, -2.4f, 0.8f, 1.2f);
        for (int i = 0; i < 3; i++) MapDraw.B(k, 3.5f, i * 0.35f, -11f, 6f, i * 0.35f + 0.33f, -9.8f, Steel);
        MapDraw.B(k, 7f, 0f, -14.5f, 8.6f, 1.6f, -12.9f, Dark);
        // A 0.01-high floor marking, not an obstacle.
        MapDraw.B(k, -6f, 0f, -5f, 6f, 0.01f, -4.6f, Hazard);
        Forklift(k, 15.6f, -10.9f);
    }

    private static void Forklift(int k, float cx, float cz)
    {
        // The forks point toward -z, and the counterweight sits at +z.
        foreach (var wz in new[] { cz - 0.45f, cz + 0.5f })                 // tire pairs, both sides
        {
            MapDraw.B(k, cx - 0.55f - 0.10f, 0f, wz - 0.28f, cx - 0.55f + 0.12f, 0.56f, wz + 0.28f, Dark);
            MapDraw.B(k, cx + 0.55f - 0.12f, 0f, wz - 0.28f, cx + 0.55f + 0.10f, 0.56f, wz + 0.28f, Dark);
        }
        MapDraw.B(k, cx - 0.55f, 0.22f, cz - 0.75f, cx + 0.55f, 0.95f, cz + 0.75f, Yellow);     // body
        MapDraw.B(k, cx - 0.60f, 0.22f, cz + 0.75f, cx + 0.60f, 1.20f, cz + 1.05f, Dark);        // counterweight
        MapDraw.B(k, cx - 0.25f, 0.95f, cz + 0.15f, cx + 0.25f, 1.35f, cz + 0.50f, Dark);        // cab hood
        foreach (var px in new[] { cx - 0.55f + 0.05f, cx + 0.55f - 0.05f })                     // cab uprights
            foreach (var pz in new[] { cz - 0.60f, cz + 0.65f })
                MapDraw.B(k, px - 0.04f, 0.95f, pz - 0.04f, px + 0.04f, 2.15f, pz + 0.04f, Dark);
        MapDraw.B(k, cx - 0.55f, 2.15f, cz - 0.66f, cx + 0.55f, 2.22f, cz + 0.71f, Dark);        // top bar
        foreach (var fx in new[] { cx - 0.40f, cx + 0.40f })                                     // mast rails
        {
            MapDraw.B(k, fx - 0.05f, 0.10f, cz - 0.90f, fx + 0.05f, 2.60f, cz - 0.75f, Steel);
        }
        MapDraw.B(k, cx - 0.45f, 2.50f, cz - 0.90f, cx + 0.45f, 2.60f, cz - 0.75f, Steel);       // mast crossbar
        MapDraw.B(k, cx - 0.45f, 0.10f, cz - 1.00f, cx + 0.45f, 0.60f, cz - 0.90f, Dark);        // backrest
        foreach (var gx in new[] { cx - 0.25f, cx + 0.25f })                                     // forks
            MapDraw.B(k, gx - 0.07f, 0.03f, cz - 1.75f, gx + 0.07f, 0.10f, cz - 1f, Steel);
    }

    /// <summary>A drum: one octagonal prism.</summary>
    private static void Drum(int k, float x, float z, float apothem, float h)
        => MapDraw.S.Octagon(MapDraw.Turn(new Vector3(x, 0f, z), k), apothem, 0f, h, Wood);

    /// <summary>A press bed: dark base, two yellow columns, a yellow head — low enough to hide behind.</summary>
    private static void Press(int k, float cx, float cz)
    {
        MapDraw.B(k, cx - 1.6f, 0f, cz - 1.6f, cx + 1.6f, 1.2f, cz + 1.6f, Dark);
        MapDraw.B(k, cx - 1.5f, 1.2f, cz - 1.2f, cx - 0.9f, 3.4f, cz + 1.2f, Yellow);
        MapDraw.B(k, cx + 0.9f, 1.2f, cz - 1.2f, cx + 1.5f, 3.4f, cz + 1.2f, Yellow);
        MapDraw.B(k, cx - 1.6f, 3.4f, cz - 1.4f, cx + 1.6f, 4.4f, cz + 1.4f, Yellow);
        // The ram hangs between the columns, under the head.
        MapDraw.B(k, cx - 0.8f, 2.4f, cz - 0.9f, cx + 0.8f, 3.4f, cz + 0.9f, Steel);
    }

    // One slot per material: two RGB shades
    public static readonly Color[][] Palette =
    {
        MapDraw.P(0.42f, 0.42f, 0.43f, 0.38f, 0.38f, 0.39f),  // metal-plate floor
        MapDraw.P(0.47f, 0.43f, 0.38f, 0.44f, 0.40f, 0.35f),  // corrugated walls
        MapDraw.P(0.58f, 0.60f, 0.63f, 0.52f, 0.54f, 0.57f),  // clean steel
        MapDraw.P(0.17f, 0.17f, 0.19f, 0.15f, 0.15f, 0.17f),  // dark steel
        MapDraw.P(1f, 0.52f, 0.12f, 0.95f, 0.40f, 0.10f),     // molten
        MapDraw.P(0.56f, 0.28f, 0.22f, 0.50f, 0.25f, 0.20f),  // brick
        MapDraw.P(0.93f, 0.74f, 0.16f, 0.88f, 0.69f, 0.14f),  // yellow machine
        MapDraw.P(0.60f, 0.45f, 0.30f, 0.55f, 0.41f, 0.27f),  // wood
        MapDraw.P(0.30f, 0.40f, 0.46f, 0.27f, 0.36f, 0.42f),  // window glass
        MapDraw.P(0.50f, 0.32f, 0.22f, 0.46f, 0.29f, 0.20f),  // rust accents
        MapDraw.P(0.30f, 0.31f, 0.33f, 0.27f, 0.28f, 0.30f),  // soot — ceilings
        MapDraw.P(0.90f, 0.72f, 0.18f, 0.16f, 0.16f, 0.17f),  // hazard stripe
        MapDraw.P(0.40f, 0.43f, 0.47f, 0.36f, 0.39f, 0.43f),  // plate
        MapDraw.P(0.14f, 0.14f, 0.15f, 0.48f, 0.50f, 0.52f),  // conveyor belt
        MapDraw.P(0.78f, 0.76f, 0.70f, 0.72f, 0.70f, 0.64f),  // office walls
        MapDraw.P(0.58f, 0.60f, 0.63f, 0.52f, 0.54f, 0.57f),  // grating
    };

    /// <summary>
    /// Indexed by the same material constants as Palette.
    /// </summary>
    public static readonly string[] Skins =
    {
        "slabs", "corrugated", "metal", "metal", "plain+glow", "bricks", "paint", "wood", "glass",
        "rust", "corrugated", "hazard|metal", "metal", "tire|metal", "grain", "grate|metal",
    };

    /// <summary>
    /// Spawns come in pairs mirrored through the centre, (x, z) to (-x, -z). The Walk-height ones
    /// stand on the catwalk or the office deck.
    /// </summary>
    public static readonly Vector3[] Spawns =
    {
        new(-26f, 0f, -8f), new(26f, 0f, 8f), new(25f, 0f, -12f), new(-25f, 0f, 12f),
        new(8f, 0f, -3.2f), new(-8f, 0f, 3.2f), new(-10f, 0f, -17f), new(10f, 0f, 17f),
        new(24f, Walk, -18f), new(-24f, Walk, 18f), new(-18f, Walk, -20.7f), new(18f, Walk, 20.7f),
        new(0f, 0f, -9f), new(0f, 0f, 9f), new(-28.5f, 0f, -15f), new(28.5f, 0f, 15f),
    };
}
