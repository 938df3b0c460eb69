using System;
using System.Collections.Generic;
using UnityEngine;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// Decides whether the trainer stream is genuinely broken, from <em>when</em> data arrives —
    /// not from whether the BLE connection object still reports Connected.
    ///
    /// Pure arithmetic with its clock injected, so it is tested without a trainer or a timer.
    ///
    /// <list type="bullet">
    /// <item>Trainers deliver packets at different rates, so the expected interval is calibrated
    /// from the short gaps this trainer has actually delivered, within fixed bounds.</item>
    /// <item>Silence is turned into a signal by the Stalled rule; the explicit Connected flag
    /// covers the case where a disconnect event does fire.</item>
    /// <item>A stream can keep arriving while repeating the same nonzero reading. The Frozen
    /// rule covers that: the rule is "this stream has stopped", not "it said zero".</item>
    /// </list>
    /// </summary>
    public sealed class TrainerHealth
    {
        public enum State
        {
            Ok = 0,
            Lagging = 1,
            Stalled = 2,
            BadData = 3,
            Frozen = 4,
            Disconnected = 5,
        }

        /// <summary>One verdict. <see cref="Changed"/> says a state is newly established.</summary>
        public struct Verdict
        {
            public State State;
            public string Reason;
            public bool Changed;
            public float Since;
            public bool Healthy => State == State.Ok;
        }

        /// <summary>
        /// The riding consequence of a state, shared by every bike so the character, pipeline and
        /// reconnect behaviour cannot drift apart between the two trainer classes.
        /// </summary>
        public struct Action
        {
            /// <summary>Stop treating the numbers as real speed.</summary>
            public bool Stale;
            /// <summary>Tear the connection down and scan again. Reconnect replaces every callback.</summary>
            public bool Reconnect;
            /// <summary>Pause the clock — there is no live power to ride on.</summary>
            public bool Pause;
            /// <summary>Show a line in the diagnostics, once per incident.</summary>
            public bool Warn;
            public string Message;
        }
        /// <summary>
        /// What the riding code should do for a state. Centralised so the character, the smoothing
        /// pipeline and the reconnect timer cannot disagree, and so a new state cannot be added
        /// without an answer for each of them.
        /// </summary>
        public static Action ActionFor(State s)
        {
            switch (s)
            {
                case State.Lagging:
                    return new Action { Warn = true, Message = "Trainer data is arriving slowly — still riding." };
                case State.BadData:
                    return new Action { Warn = true, Reconnect = true, Message = "Trainer data is coming through garbled — reconnecting." };
                case State.Frozen:
                    // The link is up but the reading no longer changes. Riding on would steer off a
                    // stale reading forever, so this is treated like a stall.
                    return new Action { Stale = true, Reconnect = true, Warn = true, Message = "Trainer power has not changed in a while — reconnecting." };
                case State.Stalled:
                    return new Action { Stale = true, Reconnect = true, Warn = true, Message = "Lost data from the trainer — reconnecting. Your ride is still running." };
                case State.Disconnected:
                    return new Action { Stale = true, Reconnect = true, Pause = true, Warn = true, Message = "Trainer disconnected — ride paused. It will resume when the trainer is back." };
                default:
                    return new Action();
            }
        }

        /// <summary>Short label for the indicator and the persisted telemetry.</summary>
        public static string StatusLabel(State s)
        {
            switch (s)
            {
                case State.Lagging: return "Trainer lagging";
                case State.Stalled: return "Trainer not responding";
                case State.BadData: return "Trainer data garbled";
                case State.Frozen: return "Trainer reading stuck";
                case State.Disconnected: return "Trainer disconnected";
                default: return null; // Ok: the caller keeps its own healthy label
            }
        }

        public const float BaselineFloorMs = 250;
        public const float BaselineCeilingMs = 2000;
        public const float LaggingFactor = 4;
        public const float StalledFactor = 10;
        public const float LaggingFloorMs = 2000;
        public const float StalledFloorMs = 6000;
        public const float ConfirmMs = 1500;          // a bad state must survive this long before the rider sees it

        /// <summary>
        /// How long an unchanging nonzero reading must persist before the stream counts as frozen.
        /// Well above any hold a rider produces while riding.
        /// </summary>
        public const float FrozenMs = 25000;
        public const int BadWindow = 12;    // judge the most recent N packets, not all history
        public const int BadCount = 6;      // half the window, so one garbled frame is not a verdict
        public const int RecoverPackets = 2; // good packets needed to leave a bad state

        readonly List<float> intervals = new List<float>();
        readonly List<bool> recent = new List<bool>();
        float? lastPacketAt;
        float? lastAnyPacketAt;
        /// <summary>
        /// Set when an identical nonzero reading first repeats, cleared on any change.
        /// </summary>
        float? sameReadingSince;
        float? lastWatts, lastCadence;
        int goodSinceFault;

        State? pendingState;
        float? pendingSince;
        bool connected = true;

        public State Current { get; private set; }
        public float StateSince { get; private set; }

        public void NoteConnection(bool isConnected)
        {
            if (isConnected == connected) return;
            connected = isConnected;
            if (connected)
            {
                // A fresh connection has no packet history. Without this the first evaluation
                // after reconnect would see a gap measured from the previous session.
                lastPacketAt = lastAnyPacketAt = sameReadingSince = null;
                intervals.Clear();
                recent.Clear();
                goodSinceFault = 0;
            }
            pendingState = null;
            pendingSince = null;
        }

        /// <summary>Every packet arrival, good or not. This is the regularity signal.</summary>
        public void NotePacket(
            float now, bool ok,
            float? watts = null, float? cadence = null)
        {
            lastAnyPacketAt = now;
            recent.Add(ok);
            // Only the last BadWindow results are kept, so old faults age out.
            if (recent.Count > BadWindow) recent.RemoveAt(0);

            if (!ok) return;

            if (lastPacketAt is { } prev)
            {
                var gap = now - prev;
                // Gaps over 4 s are state changes, not cadence — a dropout must not teach
                // the baseline that slow is normal. Non-positive gaps are clock weirdness.
                if (gap > 0 && gap <= 4000)
                {
                    intervals.Add(gap);
                    // The last 20 good gaps feed the baseline.
                    if (intervals.Count > 20) intervals.RemoveAt(0);
                }
            }
            lastPacketAt = now;
            goodSinceFault++;

            if (watts != null && float.IsFinite(watts.Value))
            {
                // A zero reading or a packet without cadence never starts the frozen timer.
                if (watts == lastWatts && cadence == lastCadence && watts != 0
                    && cadence != null)
                {
                    if (sameReadingSince == null) sameReadingSince = now;
                }
                else sameReadingSince = null;
                lastWatts = watts;
                if (cadence != null) lastCadence = cadence;
            }
        }

        /// <summary>
        /// The interval this trainer is expected to keep, calibrated from what it has actually
        /// delivered. Clamped, because letting the trainer teach it that long gaps between
        /// packets are normal would raise every threshold to match its own decay.
        /// </summary>
        public float BaselineMs()
        {
            // With no history yet the baseline is 1000 ms.
            if (intervals.Count == 0) return 1000f;
            var sorted = new List<float>(intervals); sorted.Sort();
            // The upper median of the recent intervals.
            var upper = sorted[sorted.Count / 2];
            return Mathf.Clamp(upper, BaselineFloorMs, BaselineCeilingMs);
        }

        /// <summary>
        /// The verdict with no hysteresis applied. Evaluate() adds the confirmation on top.
        /// </summary>
        (State state, string reason) Raw(float now)
        {
            if (!connected) return (State.Disconnected, "the link is gone");

            var baseline = BaselineMs();
            float? gapFromData = lastPacketAt == null ? null : now - lastPacketAt;
            // A connection that has sent nothing yet is silent from its first evaluation, so a
            // trainer that never speaks still stalls.
            float? gapFromAnything = now - (lastAnyPacketAt ??= now);

            // Stalled is about nothing arriving at all. A malformed packet still counts as
            // arriving — it means the module is alive and speaking, just unreadably.
            if (gapFromAnything >= Mathf.Max(StalledFloorMs, baseline * StalledFactor))
                return (State.Stalled, $"no data for {Mathf.Round(gapFromAnything.Value / 100) / 10f}s");

            // No verdict is reached until the window is full, so early garbled packets alone never
            // count.
            if (recent.Count >= BadWindow)
            {
                int bad = 0;
                foreach (var v in recent) if (!v) bad++;
                if (bad >= BadCount) return (State.BadData, $"{bad} of the last {recent.Count} packets were unreadable");
            }

            // Lagging measures gaps between readable packets only, so garbled ones do not hide it.
            if (gapFromData >= Mathf.Max(LaggingFloorMs, baseline * LaggingFactor))
                return (State.Lagging, $"packets {Mathf.Round(gapFromData.Value)}ms apart");

            // Data can keep arriving and still be a dead reading — an unchanging non-zero one
            // is a device holding its last answer.
            if (sameReadingSince != null && now - sameReadingSince >= FrozenMs)
                return (State.Frozen, $"{lastWatts} W unchanged for {Mathf.Round((now - sameReadingSince.Value) / 1000)}s");

            return (State.Ok, null);
        }

        public Verdict Evaluate(float now)
        {
            var (raw, reason) = Raw(now);

            // A raw state equal to the current one clears any pending change.
            if (raw == Current)
            {
                // Back where we were — an excursion that did not stick.
                pendingState = null;
                pendingSince = null;
                return Report(false, reason);
            }

            // Recovery is held off until the link has actually bedded in; see RecoverPackets.
            var isRecovery = raw == State.Ok && goodSinceFault < RecoverPackets;
            // Recovery is held off silently until RecoverPackets good packets have arrived since
            // the last fault.
            if (isRecovery) return Report(false, null);

            // The confirmation timer restarts whenever the raw state differs from the pending one.
            if (pendingState != raw) { pendingState = raw; pendingSince = now; }
            // The link dropping is itself the confirmation — there is no further evidence to
            // wait for.
            var immediate = raw == State.Disconnected;
            // For example, a raw Stalled first seen at 10000 ms is only reported from 11500 ms on.
            if (!immediate && now - pendingSince.Value < ConfirmMs) return Report(false, null);

            Current = raw;
            StateSince = now;
            pendingState = null;
            pendingSince = null;
            // Entering a bad state resets the count so recovery needs fresh good packets.
            if (raw != State.Ok) goodSinceFault = 0;
            return Report(true, reason);
        }

        Verdict Report(bool changed, string reason) => new Verdict
        {
            State = Current, Reason = reason, Changed = changed, Since = StateSince,
        };
    }
}
