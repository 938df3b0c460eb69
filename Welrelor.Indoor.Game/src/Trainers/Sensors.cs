using System;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// Standard BLE peripherals alongside FTMS. Many trainers expose no FTMS Control Point at all
    /// and speak only Cycling Power, so this is what lets the same trainer still drive the world.
    /// Pure functions, unit-testable in edit mode.
    /// </summary>
    public static class Sensors
    {
        public static readonly Guid CyclingPower = Ftms.Uuid16(0x1818);
        public static readonly Guid CyclingPowerMeasurement = Ftms.Uuid16(0x2A63);
        public static readonly Guid SpeedCadence = Ftms.Uuid16(0x1816);
        public static readonly Guid SpeedCadenceMeasurement = Ftms.Uuid16(0x2A5B);
        public static readonly Guid HeartRate = Ftms.Uuid16(0x180D);
        public static readonly Guid HeartRateMeasurement = Ftms.Uuid16(0x2A37);

        /// <summary>Crank revolutions and event time, both wrapping: 16-bit and 1/1024 s.</summary>
        public struct Crank { public int Revs; public int Time; }

        /// <summary>Wheel revolutions (32-bit) and event time (16-bit, 1/1024 s), both wrapping.</summary>
        public struct Wheel { public long Revs; public int Time; }

        /// <summary>
        /// Cycling Power Measurement. Instantaneous power is signed, 1 W. The optional fields sit
        /// ahead of the crank data, so they have to be skipped past to reach it.
        /// </summary>
        public static bool ParsePower(byte[] v, out int watts, out Crank? crank)
        {
            watts = 0;
            crank = null;
            // Four bytes cover flags and instantaneous power, the minimum frame.
            if (v == null || v.Length < 4) return false;

            var flags = v[0] | (v[1] << 8);
            var o = 4; // flags + instantaneous power
            if ((flags & (1 << 0)) != 0) o += 1; // pedal power balance
            if ((flags & (1 << 2)) != 0) o += 2; // accumulated torque, 1/32 N·m
            if ((flags & (1 << 4)) != 0) o += 6; // wheel revs + time
            var hasCrank = (flags & (1 << 5)) != 0;

            // Fails when the optional fields push the crank data past the end, so a truncated
            // frame never yields a partial crank.
            if (o + (hasCrank ? 4 : 0) > v.Length) return false;

            // A negative or wild value for a frame is clamped.
            var raw = (short)(v[2] | (v[3] << 8));
            // Negative readings become 0 and anything above 3000 W is capped at 3000.
            watts = Math.Clamp((int)raw, 0, 3000);

            if (hasCrank)
            {
                crank = new Crank
                {
                    Revs = v[o] | (v[o + 1] << 8),
                    Time = v[o + 2] | (v[o + 3] << 8),
                };
            }
            return true;
        }

        /// <summary>Pedal power balance as percentage left, when the balance flag bit is set.</summary>
        public static bool PedalBalance(byte[] v, out float leftPercent)
        {
            leftPercent = 0f;
            if (v == null || v.Length < 5) return false;
            var flags = v[0] | (v[1] << 8);
            if ((flags & (1 << 0)) == 0) return false;

            // The byte counts half-percent units, so 100 means 50 %.
            var raw = v[4] / 2f; // 0.5 % per unit
            // Reported either as left or as right depending on the reference bit.
            leftPercent = (flags & (1 << 1)) != 0 ? raw : 100f - raw;
            return true;
        }

        /// <summary>
        /// CSC Measurement: flags, then wheel revolutions and crank revolutions when present.
        /// A cadence-only sensor sets no wheel bit; a wheel-only sensor sets no crank bit.
        /// </summary>
        public static bool ParseSpeedCadence(byte[] v, out Wheel? wheel, out Crank? crank)
        {
            wheel = null;
            crank = null;
            if (v == null || v.Length < 1) return false;

            // CSC flags are a single byte, unlike the two-byte flags of Cycling Power.
            var flags = v[0];
            var o = 1;
            if ((flags & (1 << 0)) != 0)
            {
                if (o + 6 > v.Length) return false;
                wheel = new Wheel
                {
                    Revs = (uint)(v[o] | (v[o + 1] << 8) | (v[o + 2] << 16) | (v[o + 3] << 24)),
                    Time = v[o + 4] | (v[o + 5] << 8),
                };
                o += 6;
            }
            if ((flags & (1 << 1)) != 0)
            {
                // Crank data is only reached after the wheel block, so its offset depends on
                // whether the wheel bit was set.
                if (o + 4 > v.Length) return false;
                crank = new Crank
                {
                    Revs = v[o] | (v[o + 1] << 8),
                    Time = v[o + 2] | (v[o + 3] << 8),
                };
            }
            return true;
        }

        public static int? ParseHeartRate(byte[] v)
        {
            if (v == null || v.Length < 2) return null;
            var flags = v[0];
            // Bit 0 selects a one-byte or two-byte heart rate; a two-byte value with a missing
            // high byte gives null.
            return (flags & 1) == 0 ? v[1] : (v.Length >= 3 ? v[1] | (v[2] << 8) : (int?)null);
        }

        /// <summary>
        /// Difference between two wrapping counters, assuming at most one wrap between readings.
        /// A negative shorter than the wrap modulus is treated as a wrap rather than a reset.
        /// </summary>
        public static long WrappedDelta(long previous, long current, long modulus)
        {
            var d = current - previous;
            // For example, previous 65530 and current 4 with modulus 65536 give 10 revolutions.
            return d < 0 ? d + modulus : d;
        }

        /// <summary>
        /// Cadence from successive crank revolutions. Returns null when no new crank event time
        /// was observed.
        /// </summary>
        public static int? Cadence(Crank previous, Crank current)
        {
            var dRevs = WrappedDelta(previous.Revs, current.Revs, 1 << 16);
            var dTicks = WrappedDelta(previous.Time, current.Time, 1 << 16);
            // Equal event times mean the sensor reported no new crank event, so no cadence is
            // computed from it.
            if (dTicks <= 0) return null;

            var seconds = dTicks / 1024.0;
            // For example, 2 revolutions over 1536 ticks is 1.5 s, giving 80 rpm; results are
            // capped at 300.
            var rpm = dRevs / seconds * 60.0;
            return (int)Math.Min(300, Math.Round(rpm));
        }

        /// <summary>km/h without a trainer-supplied speed, from a wheel sensor and its circumference.</summary>
        public static float WheelSpeedKmh(long deltaRevs, long deltaTicks, float circumferenceMm)
        {
            if (deltaRevs <= 0 || deltaTicks <= 0) return 0f;
            var metres = deltaRevs * (circumferenceMm / 1000.0);
            var seconds = deltaTicks / 1024.0;
            // For example, 2 revolutions of a 2096 mm wheel over 1024 ticks is 4.192 m in 1 s,
            // about 15.1 km/h.
            return (float)(metres / seconds * 3.6);
        }

        /// <summary>Fastest the bike may plausibly get, in km/h. Anything faster is a bad sample.</summary>
        public const float CscMaxSpeedKmh = 120f;

        /// <summary>
        /// Fastest the bike may plausibly speed up, in km/h per second.
        /// </summary>
        public const float CscMaxAccelKmhPerS = 25f;

        /// <summary>
        /// A single wheel-derived sample can read tens of km/h faster than the ride before and
        /// after it. Rising speed is therefore limited to a plausible acceleration.
        /// </summary>
        /// <param name="previousKmh">Last accepted speed. NaN before the first one.</param>
        /// <param name="candidateKmh">Raw wheel-derived speed.</param>
        /// <param name="dtSeconds">Time since the previous sample, not since the last accepted one.</param>
        /// <returns>The speed to use. Never NaN, never negative, never above CscMaxSpeedKmh.</returns>
        public static float ClampSpeedKmh(float previousKmh, float candidateKmh, float dtSeconds)
        {
            // A non-finite or negative reading counts as no reading.
            if (!float.IsFinite(candidateKmh) || candidateKmh < 0f) return 0f;

            var capped = Math.Min(candidateKmh, CscMaxSpeedKmh);
            // Falling speed is never limited, and the first reading or a zero interval passes
            // through capped only by CscMaxSpeedKmh.
            if (!float.IsFinite(previousKmh) || dtSeconds <= 0f || capped <= previousKmh) return capped;

            // For example, from 30 km/h after 0.5 s the speed can rise to 42.5 km/h at most.
            return Math.Min(capped, previousKmh + CscMaxAccelKmhPerS * dtSeconds);
        }
    }
}
