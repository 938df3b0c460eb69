using System;
using System.Collections.Generic;

namespace Welrelor.Indoor.Game.Workouts
{
    /// <summary>Compares actual watts to the target over the last few seconds and picks a line.
    /// Deliberately below the momentary level — watts jitter every rider pedals, and a
    /// bell that rings at the same value ten seconds apart is a bell kids learn to ignore.</summary>
    public sealed class WorkoutCoach
    {
        public enum Adherence { On, Under, Over }
        public const string Complete = "Workout complete - outstanding work!";

        /// <summary>
        /// A block is On when the average is within the larger of 12 W or 5% of target: 200 W
        /// allows 12 W (5% is 10), 400 W allows 20.
        /// </summary>
        public static Adherence Judge(float averageWatts, int target)
        {
            var delta = averageWatts - target;
            return Math.Abs(delta) <= Math.Max(12f, target * 0.05f) ? Adherence.On
                : (delta < 0 ? Adherence.Under : Adherence.Over);
        }

        readonly Func<double> random = new Random().NextDouble;
        readonly static Dictionary<Adherence, string[]> Pools = new Dictionary<Adherence, string[]>
        {
            [Adherence.On] = new[] { "Perfect - locked on target", "Textbook. Keep this rhythm going",
                "Right where you need to be - smooth", "Beautiful riding. Hold it right there" },
            [Adherence.Under] = new[] { "Almost there - squeeze out a few more watts", "You've got more in you - lift it gently",
                "Close! Just a touch more power", "Stay with it - breathe deep and push" },
            [Adherence.Over] = new[] { "Big watts! You can ease off a touch", "Strong - save something for the next block",
                "Plenty of power. Settle back to target and cruise" },
        };
        readonly Queue<float> recent = new Queue<float>();
        float lastCoachAt;
        int step = -1;
        public Adherence Current { get; private set; } = Adherence.On;
        public string LastMessage { get; private set; }

        /// <summary>Announce, encourage or stay silent for this second. Never repeats itself back to back.</summary>
        public string Tick(Workout workout, float elapsed, float watts)
        {
            // Only the finished flag, target and block index are used here; the fourth value is
            // ignored.
            var (done, target, block, _) = workout.At(elapsed);
            if (done) return null;                               // the program has its own word for finishing
            // Samples are queued only while the workout runs, so a finished workout leaves the
            // window as it was.
            recent.Enqueue(watts);
            while (recent.Count > 10) recent.Dequeue();          // ten seconds of riding under judgement

            float sum = 0;
            foreach (var w in recent) sum += w;
            // Averages however many samples exist, so the first second judges a single reading;
            // the queue is never empty here.
            Current = Judge(sum / recent.Count, target);
            var seg = workout.Segments[block];
            // The announcement bypasses both the 20 s gap and the z1 silence, so every block
            // change is spoken.
            if (block != step)       // the plan just changed what the rider is aiming at
            {
                step = block;
                return Say(Announce(seg, block, workout.Segments.Count), elapsed);
            }
            // At least 20 s pass between lines, measured from the last thing said, announcements
            // included.
            if (seg.Zone == "z1" || elapsed - lastCoachAt < 20) return null; // recovery goes unnarrated
            var pool = Pools[Current];
            // Assumes random returns values in [0, 1); a value of 1 would index past the pool.
            var message = pool[(int)(random() * pool.Length)];
            // A repeat is dropped rather than redrawn, and lastCoachAt is not reset, so the next
            // second tries again.
            return message == LastMessage ? null : Say(message, elapsed);
        }

        string Say(string message, float at)
        {
            LastMessage = message; lastCoachAt = at; return message;
        }

        /// <summary>Means "the next block" - <see cref="Workout.At"/> already resolved which.</summary>
        public static string Announce(Workout.Segment seg, int index, int count)
        {
            // At 90 s and above it shows whole minutes, rounding halves up: 150 s gives "3 min",
            // 89 s stays "89 s".
            var duration = seg.Seconds >= 90 ? $"{(int)Math.Round(seg.Seconds / 60.0, MidpointRounding.AwayFromZero)} min" : $"{seg.Seconds} s";
            // A recovery needs a flat or falling target and zone z1; a rising z1 ramp is announced
            // as a ramp.
            var recovery = seg.From >= seg.To && seg.Zone == "z1";
            // Warm-up and cool-down wording depends only on position, before the segment's own
            // shape.
            if (index == 0) return $"Warm-up - {duration} easy. Find your rhythm";
            if (index == count - 1) return $"Last block - {duration} to cool down. You did the work!";
            if (recovery) return $"Recovery - {duration} easy spinning. You've earned it";
            if (seg.From != seg.To)
                return $"Ramp - build to {Math.Max(seg.From, seg.To)} W over {duration}. Ease into it";
            return $"New block: {duration} @ {seg.From} W - settle in, you've got this";
        }
    }
}
