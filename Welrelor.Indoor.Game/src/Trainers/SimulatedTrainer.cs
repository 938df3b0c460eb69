using System;
using System.Diagnostics;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// A trainer that imitates a human pedalling. The crank does not return a constant wattage —
    /// it surges and relaxes the way a rider's output does.
    /// Useful for riding the course without hardware.
    /// </summary>
    public sealed class SimulatedTrainer : ITrainer
    {
        public string Name => "Simulated trainer";
        /// <summary>
        /// Always reports connected, since there is no link that can drop.
        /// </summary>
        public bool Connected => true;
        public event Action<TrainerSample> SampleReceived;

        public float Power { get; set; } = 200f;
        public float Cadence { get; set; } = 85f;

        readonly System.Random rnd = new System.Random();

        // Tick() steps on real elapsed time rather than on the render loop's frame time.
        readonly Stopwatch clock = Stopwatch.StartNew();
        double lastS;
        bool stepped;

        /// <summary>
        /// Slope commands have no effect; only the set power steers the simulated output.
        /// </summary>
        public void SetSimulation(float gradePercent, float windMs, float crr, float cw) { }
        public void SetTargetPower(float watts) => Power = watts;

        public void Tick()
        {
            var now = clock.Elapsed.TotalSeconds;
            // Steps at least 50 ms apart, integrating the real elapsed time (capped at 1 s).
            // Shorter and the current state is reported again.
            var dt = Math.Min(1.0, now - lastS);
            // The first call always steps, so a sample exists before 50 ms have passed.
            if (dt >= 0.05 || !stepped)
            {
                lastS = now;
                // A dt under 50 ms is raised to 50 ms, keeping the noise scale consistent across
                // steps.
                Step(Math.Max(dt, 0.05));
            }

            // A sample is raised on every Tick, even when no step ran, and carries the last
            // stepped values.
            SampleReceived?.Invoke(new TrainerSample(outPower, outCadence, (float)Math.Round(heart)));
        }

        public void Step(double dt)
        {

            // Slow drift around the set power, with a 20 s time constant.
            double Noise() => rnd.NextDouble() * 2 - 1;

            stepped = true;
            // Noise grows with the square root of dt, so the random walk has the same spread
            // whatever the step size; drift stays within ±15 %.
            drift = Math.Clamp(drift - drift * dt / 20.0 + Noise() * Math.Sqrt(dt) * 0.035, -0.15, 0.15);

            // Periodic surges: a few seconds above or below the set output now and then, easing back off.
            if (surgeLeftS > 0) surgeLeftS -= dt;
            else
            {
                surge *= Math.Exp(-dt / 2.0);
                // On average one surge starts per 25 s of riding outside a surge.
                if (rnd.NextDouble() < dt / 25.0)
                {
                    // Surges are upward 60 % of the time, 8 % to 25 % of the set power, and last 3
                    // to 12 s.
                    surge = (rnd.NextDouble() < 0.6 ? 1 : -1) * (0.08 + rnd.NextDouble() * 0.17);
                    surgeLeftS = 3 + rnd.NextDouble() * 9;
                }
            }

            var set = Math.Max(0, Power);
            var target = set * (1 + drift + surge + Noise() * 0.035);
            // A rider coasting goes to zero.
            outPower = set <= 0 ? 0f : (float)Math.Max(0, Math.Round(target));

            // Cadence loosely tracks the surges, and it never goes below a minimum.
            cadDrift += -cadDrift * dt / 15.0 + Noise() * Math.Sqrt(dt) * 0.6;
            // At zero set power cadence is 0; otherwise it is never below 55 rpm.
            outCadence = set <= 0
                ? 0f
                : (float)Math.Round(Math.Max(55, Cadence + cadDrift * 3 + surge * 25 + Noise()));

            // Heart rate lags effort: ~88 when coasting, climbing toward ~183 from about 365 W.
            double hrTarget = 88 + Math.Min(95, target * 0.26);
            // Heart rate moves toward its target with a 25 s time constant, so a change in effort
            // takes about a minute to mostly show.
            heart += (hrTarget - heart) * (1 - Math.Exp(-dt / 25.0)) + Noise() * 0.3;
        }

        double heart = 92;
        double drift, surge, surgeLeftS, cadDrift;
        float outPower, outCadence;
    }
}
