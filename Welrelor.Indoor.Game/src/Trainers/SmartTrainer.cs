using System;
using System.Threading.Tasks;
using Welrelor.Indoor.Platform;
using UnityEngine;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// A physical trainer over BLE. FTMS when the device has it, because the Control Point is what
    /// lets the course push its slope onto the hardware; otherwise Cycling Power, which many cheap
    /// trainers expose and which still gives power and cadence to drive the world.
    ///
    /// FTMS is the ideal, not a requirement. Refusing to ride without a working control point would
    /// lock the cheapest devices out.
    /// </summary>
    public sealed class SmartTrainer : ITrainer
    {
        public static readonly Guid UserData = Ftms.Uuid16(0x181C);
        public static readonly Guid Weight = Ftms.Uuid16(0x2A98);

        /// <summary>The trainer services to look for.</summary>
        public static readonly Guid[] Services = { Ftms.Service, Sensors.CyclingPower, Sensors.SpeedCadence };

        /// <summary>Weight is resolution 0.005 kg per unit.</summary>
        public static byte[] WeightBytes(float kg)
        {
            // For example, 75 kg is 15000 units, written little-endian as 98 3A.
            var units = (ushort)Mathf.Clamp(Mathf.RoundToInt(kg / 0.005f), 0, 65535);
            return new[] { (byte)(units & 0xff), (byte)(units >> 8) };
        }

        readonly IBleTransport transport;
        readonly string deviceId;
        float wheelCircumferenceMm;

        /// <summary>
        /// A zero or negative circumference is ignored and the previous value kept.
        /// </summary>
        public float WheelCircumferenceMm { get => wheelCircumferenceMm; set => wheelCircumferenceMm = value > 0 ? value : wheelCircumferenceMm; }
        bool hasControl;
        bool hasFtms;
        bool hasPower;

        int lastWatts;
        int lastCadence;
        Sensors.Crank? lastCrank;
        Sensors.Crank? lastCscCrank;
        Sensors.Wheel? lastWheel;
        int lastHeartRate;
        float lastSpeedKmh = float.NaN;

        public string Name { get; }
        public bool Connected { get; private set; }

        public event Action<TrainerSample> SampleReceived;

        /// <summary>
        /// Every packet arrival: whether it was readable, and the watts and cadence in effect after it.
        /// </summary>
        public event Action<bool, float?, float?> Packet;

        public BleDevice Device { get; }

        /// <summary>Whether the rider's weight was accepted by the trainer.</summary>
        public bool RiderWeightSent { get; private set; }

        public SmartTrainer(IBleTransport transport, BleDevice device, float wheelCircumferenceMm = 2096f)
        {
            this.transport = transport;
            this.wheelCircumferenceMm = wheelCircumferenceMm;
            deviceId = device.Id;
            Name = device.Name;
            Device = device;
            // Any disconnect also drops control, so the next command requests it again.
            transport.Disconnected += id => { if (id == deviceId) Connected = hasControl = false; };
        }

        public async Task ConnectAsync()
        {
            await transport.ConnectAsync(deviceId);

            // Subscribe to whichever services exist, independently. A failed subscribe on an absent
            // service must not fail the whole connection — FTMS and Cycling Power are distinct
            // services and a trainer legitimately ships one without the other.
            hasFtms = await TrySubscribe(Ftms.Service, Ftms.IndoorBikeData, OnBikeData);
            // Each subscribe is attempted regardless of the others' outcome.
            hasPower = await TrySubscribe(Sensors.CyclingPower, Sensors.CyclingPowerMeasurement, OnPower);

            // CSC carries crank data too, so it stands in when the device has neither of the
            // services above.
            var hasCsc = await TrySubscribe(Sensors.SpeedCadence, Sensors.SpeedCadenceMeasurement, OnSpeedCadence);

            // Failing outright is only right when nothing at all is reachable; the link opened
            // above is closed first.
            if (!hasFtms && !hasPower && !hasCsc)
            {
                transport.Disconnect(deviceId);
                throw new InvalidOperationException("no trainer data on this device");
            }

            // Connected is set before requesting control because Send and EnsureControlAsync write
            // only once connected.
            Connected = true;

            if (hasFtms)
            {
                // A failed control request is logged and the ride continues on data alone.
                try { await EnsureControlAsync(); }
                catch (Exception e) { Debug.LogWarning("[trainer] no control point: " + e.Message); }
            }

            // The rider's own bodyweight drives virtual speed.
            try
            {
                // A write failure here does not fail the connection; it only clears
                // RiderWeightSent.
                await transport.WriteAsync(deviceId, UserData, Weight, WeightBytes(RiderWeightKg), true);
                RiderWeightSent = true;
            }
            catch { RiderWeightSent = false; }
        }

        async Task<bool> TrySubscribe(Guid service, Guid characteristic, Action<byte[]> handler)
        {
            try { await transport.SubscribeAsync(deviceId, service, characteristic, handler); return true; }
            catch (Exception) { return false; }
        }

        public void Disconnect() => transport.Disconnect(deviceId);

        /// <summary>The rider's bodyweight, which is what drives virtual speed. Set before connecting.</summary>
        public float RiderWeightKg = 75f;

        public bool AcceptsResistance => Connected && hasFtms;

        /// <summary>
        /// Smallest grade change worth spending a write on. Below this the level holds.
        /// </summary>
        const float GradeDeadbandPercent = 0.1f;

        // Simulation writes are limited to one per interval, so a trainer that stops answering
        // is not buried under a queue of writes.
        const float SimulationIntervalS = 1f;
        float lastSimAt = float.NegativeInfinity;
        float lastGrade = float.NaN;

        public void SetSimulation(float gradePercent, float windMs, float crr, float cw)
        {
            var now = Time.realtimeSinceStartup;
            // Calls inside the interval are dropped, not queued, so the grade that arrives later
            // is what gets sent.
            if (now - lastSimAt < SimulationIntervalS) return;
            // The first call always passes, since any difference from NaN is NaN and the
            // comparison is false.
            if (Math.Abs(gradePercent - lastGrade) < GradeDeadbandPercent) return;
            lastSimAt = now;
            lastGrade = gradePercent;
            _ = Send(Ftms.SetSimulation(gradePercent, windMs, crr, cw));
        }

        public void SetTargetPower(float watts)
        {
            // Clearing the last grade means the next grade command is not suppressed by the
            // deadband.
            lastGrade = float.NaN; // a grade command must go through after this one
            _ = Send(Ftms.SetTargetPower(watts));
        }

        void OnBikeData(byte[] value)
        {
            if (value == null || value.Length < 2)
            {
                // The characteristic answered with nothing meaningful: an unreadable packet.
                Packet?.Invoke(false, null, null);
                return;
            }
            var d = Ftms.ParseIndoorBikeData(value);
            // Heart rate arrives on the same characteristic when the trainer has a built-in strap.
            if (d.HeartRateBpm is { } h) lastHeartRate = h;
            // When Cycling Power is subscribed, its power takes precedence over the FTMS value.
            if (!hasPower && d.PowerW is { } p) lastWatts = p;
            if (d.CadenceRpm is { } c) lastCadence = Mathf.RoundToInt(c);
            Packet?.Invoke(true, lastWatts, lastCadence);
            Emit(null);
        }

        void OnPower(byte[] value)
        {
            if (!Sensors.ParsePower(value, out var watts, out var crank))
            { Packet?.Invoke(false, null, null); return; }
            lastWatts = watts;
            if (Sensors.PedalBalance(value, out var left)) PedalBalanceLeft = left;

            if (crank is { } c)
            {
                // Cadence needs two crank readings, so the first packet only records the baseline.
                if (lastCrank is { } prev && Sensors.Cadence(prev, c) is { } rpm)
                    lastCadence = rpm;
                lastCrank = c;
            }
            Packet?.Invoke(true, lastWatts, lastCadence);
            Emit(null);
        }

        /// <summary>Left pedal's share of power, 0–100. NaN until the trainer reports it.</summary>
        public float PedalBalanceLeft { get; private set; } = float.NaN;

        void OnSpeedCadence(byte[] value)
        {
            if (!Sensors.ParseSpeedCadence(value, out var wheel, out var crank))
            { Packet?.Invoke(false, null, null); return; }

            // A readable packet, even though it carries no power.
            Packet?.Invoke(true, null, null);

            float? speedMs = null;
            if (wheel is { } w)
            {
                if (lastWheel is { } prev)
                {
                    // The wheel count is 32-bit and the event time 16-bit, so each wraps at its
                    // own modulus.
                    var dRevs = Sensors.WrappedDelta(prev.Revs, w.Revs, 1L << 32);
                    var dTicks = Sensors.WrappedDelta(prev.Time, w.Time, 1L << 16);
                    // Single-sample excursions are limited to a plausible acceleration.
                    lastSpeedKmh = Sensors.ClampSpeedKmh(
                        lastSpeedKmh, Sensors.WheelSpeedKmh(dRevs, dTicks, wheelCircumferenceMm),
                        dTicks / 1024f);
                }
                lastWheel = w;

                // A speed-only sensor has no power and no cadence, but the wheel is the one thing
                // that moves, so its speed is passed on.
                if (!hasFtms && !hasPower && float.IsFinite(lastSpeedKmh)) speedMs = lastSpeedKmh / 3.6f;
            }
            if (crank is { } c)
            {
                // CSC crank history is kept apart from the Cycling Power one so the two counters
                // are never differenced against each other.
                if (lastCscCrank is { } prev && Sensors.Cadence(prev, c) is { } rpm)
                    lastCadence = rpm;
                lastCscCrank = c;
            }

            Emit(speedMs);
        }

        void Emit(float? speedMs) => SampleReceived?.Invoke(new TrainerSample(lastWatts, lastCadence, lastHeartRate, speedMs));

        async Task EnsureControlAsync()
        {
            if (hasControl) return;
            await Write(Ftms.RequestControl());
            await Write(Ftms.StartOrResume());
            // Control is only marked granted once both writes succeed.
            hasControl = true;
        }

        async Task Send(byte[] command)
        {
            // Commands are dropped silently when disconnected or when the device has no FTMS.
            if (!Connected || !hasFtms) return;
            try { await EnsureControlAsync(); await Write(command); }
            catch (Exception e)
            {
                // Re-arm so the next write re-requests control.
                hasControl = false;
                Debug.LogWarning("[trainer] write failed: " + e.Message);
            }
        }

        Task Write(byte[] command) => transport.WriteAsync(deviceId, Ftms.Service, Ftms.ControlPoint, command, true);
    }
}
