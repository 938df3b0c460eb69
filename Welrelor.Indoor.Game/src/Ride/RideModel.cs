using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Welrelor.Indoor.Game.Ride
{
    // ── Physics ────────────────────────────────────────────────────────────────────────────────
    // Rider + bike + road + externals → cycling speed. Kept pure: forces in (watts, grade), speed out,
    // no MonoBehaviour — so it can be unit-tested without a scene.
    public struct RiderProfile
    {
        /// <summary>
        /// The DuBois formula takes height in centimetres.
        /// </summary>
        public float HeightCm;            // DuBois takes centimetres
        public float WeightKg;
        public RidePosition Position;
        public float WheelCircumferenceMm;

        public static RiderProfile Reference => new RiderProfile
        {
            HeightCm = 178f, WeightKg = 75f, Position = RidePosition.Hoods, WheelCircumferenceMm = 2096f,
        };
    }

    // CdA per riding position at the reference body (178cm/75kg). Scaled by DuBois area for the actual
    // rider so a heavier/taller rider's larger surface area counts for more drag.
    public static class RidePhysics
    {
        public const float G = 9.81f;                 // m/s²
        public const float RhoSeaLevel = 1.225f;      // kg/m³ at 15°C
        public const float DrivetrainEff = 0.975f;    // ~97.5% chain transfer
        public const float BikeKg = 7.2f;             // typical road bike
        public const float TractionMaxG = 0.45f;      // rear-tyre traction ceiling
        public const float WheelRotEquivKg = 1.6f;    // rotational inertia of wheels → added to the mass on dv/dt
        /// <summary>
        /// Below 0.7 m/s, thrust is worked out as if moving at 0.7 m/s, so power over a near-zero
        /// speed cannot give an almost endless force.
        /// </summary>
        const float MinSpeedForThrust = 0.7f;         // avoid dividing by ~0 pulling away from a stop

        static readonly float BsaRef = BodySurfaceArea(178f, 75f);
        static readonly Dictionary<RidePosition, float> CdaRef = new()
        {
            { RidePosition.Tops, 0.40f }, { RidePosition.Hoods, 0.32f },
            { RidePosition.Drops, 0.28f }, { RidePosition.Aero, 0.23f },
        };

        /// DuBois body surface area from height (cm) and weight (kg).
        public static float BodySurfaceArea(float heightCm, float weightKg)
            => 0.20247f * MathF.Pow(heightCm / 100f, 0.725f) * MathF.Pow(weightKg, 0.425f);

        /// <summary>
        /// Drag area scales with body surface area relative to the 178 cm / 75 kg reference, so the
        /// reference rider gets the table value unchanged, for example 0.32 on the hoods.
        /// </summary>
        public static float CdA(RiderProfile rider) => CdaRef[rider.Position] * BodySurfaceArea(rider.HeightCm, rider.WeightKg) / BsaRef;
        public static float SystemKg(RiderProfile rider) => rider.WeightKg + BikeKg;

        public const float CrrDefault = 0.0045f;    // a decent smooth road tyre — also the "surface unknown" value

        /// Crr for a surface value: the GPX `surface` extension, or OSM's `surface` tag — both at once is
        /// fine because they speak the same vocabulary. Unknown ⇒ 0.0045 (a decent road tyre); a colon
        /// variant ("concrete:plates") falls back to its base; paved-ish values stay benign and gravel /
        /// sand / mud rise off a 0.0045 start.
        public static float SurfaceCrr(string surface)
        {
            if (string.IsNullOrWhiteSpace(surface)) return CrrDefault;
            var key = surface.Trim().ToLowerInvariant();
            if (SurfaceCrrTable.TryGetValue(key, out var crr)) return crr;
            // Only the part before the first colon is tried as the fallback key, and anything
            // still not found gets CrrDefault.
            var baseKey = key.Split(':')[0];    // concrete:plates → concrete; clay:fine_gravel → clay
            return SurfaceCrrTable.TryGetValue(baseKey, out crr) ? crr : CrrDefault;
        }

        static readonly Dictionary<string, float> SurfaceCrrTable = new()
        {
            // paved — the coefficients a smooth road tyre actually sees
            ["asphalt"] = 0.004f,
            ["paved"] = 0.0045f,
            ["concrete"] = 0.0042f,
            ["concrete:plates"] = 0.0050f,
            ["concrete:lanes"] = 0.0050f,
            ["metal"] = 0.0045f,
            ["wood"] = 0.0050f,
            ["paving_stones"] = 0.0055f,
            ["sett"] = 0.0080f,
            ["cobblestone"] = 0.0110f,
            ["unhewn_cobblestone"] = 0.0140f,
            // off-road
            ["compacted"] = 0.0080f,
            ["fine_gravel"] = 0.0100f,
            ["gravel"] = 0.0140f,
            ["pebblestone"] = 0.0160f,
            ["ground"] = 0.0110f,
            ["dirt"] = 0.0120f,
            ["earth"] = 0.0120f,
            ["unpaved"] = 0.0110f,
            ["grass"] = 0.0250f,
            // loose — the real power sink off-road, not merely a rough surface
            ["sand"] = 0.0300f,
            ["mud"] = 0.0350f,
            // OSM's own answer; indistinguishable from no data
            ["unknown"] = CrrDefault,
        };

        /// Air density at a point: pressure from altitude (ISA barometric), temperature from an explicit
        /// reading or the standard ISA lapse rate, then the ideal-gas law. Null altitude ⇒ sea level.
        public static float AirDensityAt(float? altM, float? tempC = null)
        {
            // Altitude is clamped to -430 to 4800 m, which keeps the pressure formula's base
            // positive.
            var h = altM.HasValue ? Math.Clamp(altM.Value, -430f, 4800f) : 0f;
            var pressure = 101325f * MathF.Pow(1f - 2.25577e-5f * h, 5.25588f);   // Pa
            // With no temperature given, the lapse rate applies: at 1000 m this gives 8.5 °C, and
            // the density comes out near 1.11 kg/m³.
            var t = tempC ?? 15f - 0.0065f * h;    // °C — publish a real temperature and it wins
            return pressure / (287.05f * (t + 273.15f));
        }

        /// The whole physical situation for one ride, resolved once per session.
        public static RideConditions Conditions(RiderProfile rider, string surface, float? altM, float? tempC = null)
            => new RideConditions
            {
                MassKg = SystemKg(rider),
                CdA = CdA(rider),
                Crr = SurfaceCrr(surface),
                Rho = AirDensityAt(altM, tempC),
                HeadwindMs = 0f,
                DraftFactor = 1f,
            };

        /// One step's speed, from last speed, power, grade, and conditions. Traction-clamped thrust;
        /// rotational inertia added on the acceleration term. Never returns negative speed.
        public static float Step(float speedMs, float watts, float gradePercent, in RideConditions c, float dt)
        {
            var m = c.MassKg;
            var theta = MathF.Atan(gradePercent / 100f);
            var vSafe = MathF.Max(MinSpeedForThrust, speedMs);
            var fRaw = watts > 0f ? DrivetrainEff * watts / vSafe : 0f;
            // Thrust is capped at 0.45 g of the system weight, so for 82.2 kg that is about 363 N
            // however much power is put in.
            var fThrust = MathF.Min(fRaw, TractionMaxG * m * G);
            // Aero speed uses the clamped vSafe, so drag never falls below its value at 0.7 m/s,
            // and a tailwind stronger than the speed gives zero drag, not a push.
            var vRel = MathF.Max(0f, vSafe + c.HeadwindMs);
            var fDrag = 0.5f * c.Rho * c.CdA * c.DraftFactor * vRel * vRel;     // aero
            var fRr = c.Crr * m * G * MathF.Cos(theta);                        // rolling
            var fG = m * G * MathF.Sin(theta);                          // gravity along the road
            // The wheels' 1.6 kg equivalent mass slows acceleration but adds nothing to the weight
            // in the gravity and rolling terms.
            var dvdt = (fThrust - fDrag - fRr - fG) / (m + WheelRotEquivKg);    // rotational inertia
            // On a steep enough climb with low power, dv/dt is negative and the speed stops at 0
            // rather than rolling backwards.
            return MathF.Max(0f, speedMs + dvdt * dt);
        }

        /// Cw = ρ·CdA for the trainer's resistance solve. c.Crr and the grade are left out: the trainer
        /// accounts for its own resistance and grade physically.
        public static float TrainerCw(in RideConditions c) => c.Rho * c.CdA;
    }
}
