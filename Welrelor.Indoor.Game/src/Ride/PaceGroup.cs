using System.Globalization;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    /// <summary>
    /// A pace bunch to ride with: riders holding a set W/kg (at the rider's own weight) on the
    /// course's grade, moved by the same physics as the rider. It keeps the gap to the rider and
    /// gives a draft while the rider sits in it.
    /// </summary>
    public sealed class PaceGroup
    {
        /// <summary>One group on offer; the settings panel tells groups apart by reference.</summary>
        public sealed class Def
        {
            public string Id;
            public string Name;
            public string Colour;
            public float Wkg;
        }

        // RideController places each bunch row 13 m further on, so the lag counts in those rows.
        public const float RowM = 13f;
        // Matches the HUD, where a gap that rounds to 2 m or less either way is "in the bunch".
        const float InBunchM = 2.5f;
        // Sitting in behind the bunch's wheels takes about a third of the wind off.
        const float DraftInBunch = 0.65f;
        // A bunch shares the wind by taking turns: each of its riders carries about 72% of the
        // drag of riding alone (the settings panel's estimate assumes the same).
        public const float PackTechnique = 0.72f;
        const float MinWkg = 1f;
        const float MaxWkg = 6f;

        /// <summary>The bunch's riders: row (in 13 m rows ahead of the group's back), sideways
        /// spread (in 2.2 m lanes) and an index into Kits. The rider rides at the back, in the
        /// middle.</summary>
        public static readonly (float row, float spread, int kit)[] Bunch =
        {
            (0f, -1f, 0), (0f, 1f, 1),
            (0.15f, -0.5f, 2), (0.15f, 0.5f, 3),
            (0.3f, -0.5f, 1), (0.3f, 0.5f, 0),
            (0.45f, 0f, 2),
        };

        /// <summary>The bunch's jersey colours.</summary>
        public static readonly string[] Kits = { "#d64545", "#2f6fd6", "#f2b33d", "#2e9e6a" };

        float speedMs = -1f;

        /// <summary>The group ridden with, or null.</summary>
        public Def Active { get; private set; }

        /// <summary>How far the group is ahead of the rider, in metres: positive = the rider is
        /// behind it.</summary>
        public float GapM { get; private set; }

        /// <summary>The gap in bunch rows.</summary>
        public float Lag => GapM / RowM;

        /// <summary>A fresh set of the groups on offer, easiest last.</summary>
        public static Def[] Defaults() => new[]
        {
            new Def { Id = "A", Name = "Fast", Colour = "#d64545", Wkg = 4.0f },
            new Def { Id = "B", Name = "Brisk", Colour = "#f28c28", Wkg = 3.2f },
            new Def { Id = "C", Name = "Steady", Colour = "#2e9e6a", Wkg = 2.5f },
            new Def { Id = "D", Name = "Easy", Colour = "#2f6fd6", Wkg = 1.8f },
        };

        public static string FormatWkg(float wkg) => wkg.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>Moves a group's W/kg by delta, kept to tenths between 1 and 6.</summary>
        public static void Step(Def def, float delta) =>
            def.Wkg = Mathf.Clamp(Mathf.Round((def.Wkg + delta) * 10f) / 10f, MinWkg, MaxWkg);

        /// <summary>
        /// The speed (m/s) that the rider's model settles at for this power and grade, with the
        /// drag scaled by technique (the share of solo drag each rider carries; 1 = alone).
        /// </summary>
        public static float EstimateSpeed(float watts, float gradeFraction, float technique, RideConditions c)
        {
            c.DraftFactor *= technique;
            float v = 5f;
            for (int i = 0; i < 4000; i++)
            {
                float next = RidePhysics.Step(v, watts, gradeFraction * 100f, c, 0.25f);
                if (Mathf.Abs(next - v) < 1e-5f) return next;
                v = next;
            }
            return v;
        }

        /// <summary>Rides with this group: it starts around the rider, at the rider's speed.</summary>
        public void Join(Def def)
        {
            Active = def;
            GapM = 0;
            speedMs = -1f;
        }

        public void Leave()
        {
            Active = null;
            GapM = 0;
            speedMs = -1f;
        }

        /// <summary>The rider's drag share: the bunch's draft while in it, else 1 (none).</summary>
        public float DraftFactor() => Active != null && Mathf.Abs(GapM) < InBunchM ? DraftInBunch : 1f;

        /// <summary>
        /// Moves the group one step at its W/kg on this grade and conditions (the rider's air and
        /// rolling; the pack's own shared drag) against the rider's step; gives its speed in m/s.
        /// </summary>
        public float Update(float riderStepM, float dt, float gradePercent, RideConditions c, float riderKg)
        {
            if (Active == null || dt <= 0) return 0f;
            if (speedMs < 0) speedMs = riderStepM / dt;
            c.DraftFactor = PackTechnique;
            speedMs = RidePhysics.Step(speedMs, Active.Wkg * riderKg, gradePercent, c, dt);
            GapM += speedMs * dt - riderStepM;
            return speedMs;
        }
    }
}
