using System;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// FTMS — Fitness Machine Service, the standard "smart trainer" protocol that Zwift also uses.
    /// Pure functions only, so it is unit-testable in edit mode without a Bluetooth transport.
    /// The subset here is what is needed to ride: live power/cadence/speed out, and resistance in.
    /// </summary>
    public static class Ftms
    {
        /// <summary>
        /// Expands a 16-bit assigned number into the full Bluetooth base UUID, for example 0x1826
        /// becomes 00001826-0000-1000-8000-00805f9b34fb.
        /// </summary>
        public static Guid Uuid16(ushort id) => Guid.Parse($"0000{id:x4}-0000-1000-8000-00805f9b34fb");

        public static readonly Guid Service = Uuid16(0x1826);
        public static readonly Guid IndoorBikeData = Uuid16(0x2AD2);
        public static readonly Guid ControlPoint = Uuid16(0x2AD9);

        /// <summary>
        /// Each field stays null when its flag is absent or the packet is too short to hold it, so
        /// callers can tell "not reported" from zero.
        /// </summary>
        public struct BikeData
        {
            public float? SpeedKmh;
            public float? CadenceRpm;
            public int? PowerW;
            public int? HeartRateBpm;
        }

        /// <summary>
        /// Parses an Indoor Bike Data notification. Fields follow an order that depends on flag
        /// bits, so every optional field is skipped past even when its value is not wanted.
        /// </summary>
        public static BikeData ParseIndoorBikeData(byte[] v)
        {
            var d = new BikeData();
            // Anything shorter than the two flag bytes yields an all-null result rather than an
            // exception.
            if (v == null || v.Length < 2) return d;

            var flags = v[0] | (v[1] << 8);
            var o = 2;
            bool Has(int bit) => (flags & (1 << bit)) != 0;
            bool Fits(int bytes) => o + bytes <= v.Length;

            // Bit 0 is inverted: when clear, the speed field is present.
            if (!Has(0)) // Instantaneous Speed, 0.01 km/h
            {
                if (Fits(2)) d.SpeedKmh = U16(v, o) * 0.01f;
                // The offset advances even when the field was truncated, so later Fits checks fail
                // and no later field is read from the wrong place.
                o += 2;
            }
            if (Has(1)) o += 2; // Average Speed
            if (Has(2)) // Instantaneous Cadence, 0.5 rpm
            {
                if (Fits(2)) d.CadenceRpm = U16(v, o) * 0.5f;
                o += 2;
            }
            if (Has(3)) o += 2; // Average Cadence
            if (Has(4)) o += 3; // Total Distance
            if (Has(5)) o += 2; // Resistance Level
            if (Has(6)) // Instantaneous Power, signed W
            {
                if (Fits(2)) d.PowerW = S16(v, o);
                o += 2;
            }
            if (Has(7)) o += 2; // Average Power
            if (Has(8)) o += 5; // Expended Energy
            if (Has(9)) // Heart Rate, uint8 bpm
            {
                // Heart rate is the last field read, so the offset is not advanced.
                if (Fits(1)) d.HeartRateBpm = v[o];
            }
            return d;
        }

        // Control Point opcodes.
        public const byte OpRequestControl = 0x00;
        public const byte OpStartOrResume = 0x07;
        public const byte OpSetTargetPower = 0x05;
        public const byte OpSetSimulation = 0x11;
        /// <summary>
        /// A response frame carries this value OR-ed with the requested opcode, so a reply to
        /// OpSetSimulation would start with 0x91.
        /// </summary>
        public const byte OpResponse = 0x80; // 0x80 | requested opcode, response code, ok = 1

        public static byte[] RequestControl() => new byte[] { OpRequestControl };

        public static byte[] StartOrResume() => new byte[] { OpStartOrResume };

        public static byte[] SetTargetPower(float watts)
        {
            // Rounded and clamped to a signed 16-bit value, then written little-endian; 250.4 W
            // becomes 250, sent as FA 00.
            var p = (short)Math.Clamp(MathF.Round(watts), short.MinValue, short.MaxValue);
            return new[] { OpSetTargetPower, (byte)(p & 0xff), (byte)((p >> 8) & 0xff) };
        }

        /// <summary>Gradient-simulation mode; Crr and the drag coefficient use their fixed units.</summary>
        public static byte[] SetSimulation(float gradePercent, float windMs, float crr, float cw)
        {
            short Clamp16(float x)
            {
                return (short)Math.Clamp(MathF.Round(x), short.MinValue, short.MaxValue);
            }
            // Unsigned one-byte fields clamp to 0..255 after scaling, so a negative coefficient
            // becomes 0 and a Crr of 0.004 becomes 40.
            byte Byte(float value, float unit) => (byte)Math.Clamp(MathF.Round(value / unit), 0, byte.MaxValue);

            // Wind is sent in mm/s, so 2.5 m/s becomes 2500.
            var wind = Clamp16(windMs * 1000f);
            // Grade is sent in 0.01 % units, so 4.5 % becomes 450 and -3 % becomes -300.
            var grade = Clamp16(gradePercent * 100f);

            // Layout after the opcode: wind (s16 mm/s), grade (s16 0.01%), crr (u8 0.0001), cw (u8 0.01 kg/m).
            return new[]
            {
                OpSetSimulation,
                (byte)(wind & 0xff), (byte)((wind >> 8) & 0xff),
                (byte)(grade & 0xff), (byte)((grade >> 8) & 0xff),
                Byte(crr, 0.0001f),
                Byte(cw, 0.01f),
            };
        }

        static int U16(byte[] v, int o) => v[o] | (v[o + 1] << 8);
        /// <summary>
        /// The cast to short sign-extends, so bytes 0xFF 0xFF read as -1, not 65535.
        /// </summary>
        static int S16(byte[] v, int o) => (short)(v[o] | (v[o + 1] << 8));
    }
}
