/*
 * Times named phases of one logon run, then writes each finished phase and a final roll-up through
 * the injected logger. Every logged line starts with the TIMING prefix and the run id. A caller
 * gets an instance from Start, brackets phases with Begin and End or passes in durations measured
 * elsewhere with Record, logs milestones with Mark, and finishes with Complete. All phase state
 * sits behind one lock, and totals are kept per phase name in first-seen order. Every public
 * method swallows its own exceptions, so timing can never break the logon path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DorlaDex.Common.Utilities
{
    /// <summary>
    /// Per-run phase timing for the login path.
    /// </summary>
    public sealed class LogonTimeline
    {
        /// <summary>
        /// Prepended, with a space, to every logged line, so all timing output can be filtered on
        /// one token.
        /// </summary>
        public const string Prefix = "TIMING";

        /// <summary>
        /// Process-wide counter shared by all instances; Interlocked.Increment gives each run its
        /// own suffix, so the first run named "logon" becomes logon#1 and the next logon#2.
        /// </summary>
        private static int runCounter;

        private readonly object gate = new object();
        private readonly ILogger logger;
        private readonly string runId;
        private readonly DateTime startedUtc;

        // guarded by gate
        private readonly List<string> phaseOrder = new List<string>();
        /// <summary>
        /// Accumulated duration and count per phase; ordinal comparison makes names case-sensitive,
        /// so "Auth" and "auth" are separate phases.
        /// </summary>
        private readonly Dictionary<string, PhaseTotal> phaseTotals =
            new Dictionary<string, PhaseTotal>(StringComparer.Ordinal);
        /// <summary>
        /// Start times of phases that have begun but not yet ended; a name appears here at most
        /// once.
        /// </summary>
        private readonly Dictionary<string, DateTime> openPhases =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Set by the first Complete, so any later call writes nothing.
        /// </summary>
        private bool summarised;

        private LogonTimeline(ILogger logger, string name)
        {
            this.logger = logger;
            this.startedUtc = DateTime.UtcNow;
            // A null or empty name falls back to "logon".
            this.runId = string.Format(CultureInfo.InvariantCulture, "{0}#{1}",
                string.IsNullOrEmpty(name) ? "logon" : name,
                System.Threading.Interlocked.Increment(ref runCounter));
        }

        public string RunId { get { return runId; } }

        public double ElapsedMS { get { return DateTime.UtcNow.Subtract(startedUtc).TotalMilliseconds; } }

        /// <summary>
        /// The only way to create an instance; it writes the "start" line at once.
        /// </summary>
        public static LogonTimeline Start(ILogger logger, string name)
        {
            LogonTimeline timeline = new LogonTimeline(logger, name);
            timeline.Write(string.Format(CultureInfo.InvariantCulture, "{0} start", timeline.runId));
            return timeline;
        }

        public void Begin(string phase)
        {
            if (string.IsNullOrEmpty(phase)) return;
            try
            {
                lock (gate)
                {
                    // A second Begin for a phase that is already open is ignored, so the original
                    // start time is kept.
                    if (openPhases.ContainsKey(phase)) return;
                    openPhases[phase] = DateTime.UtcNow;
                }
            }
            catch (Exception) { }
        }

        public double? End(string phase)
        {
            if (string.IsNullOrEmpty(phase)) return null;
            try
            {
                double milliseconds;
                lock (gate)
                {
                    DateTime begunUtc;
                    // An End without a matching Begin, or a second End, returns null and records
                    // nothing.
                    if (!openPhases.TryGetValue(phase, out begunUtc)) return null;
                    openPhases.Remove(phase);
                    milliseconds = DateTime.UtcNow.Subtract(begunUtc).TotalMilliseconds;
                    AddLocked(phase, milliseconds, false);
                }
                // Logging happens after the lock is released, so a slow logger doesn't block other
                // threads.
                WritePhase(phase, milliseconds);
                return milliseconds;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Record a duration measured elsewhere.</summary>
        public void Record(string phase, double milliseconds)
        {
            if (string.IsNullOrEmpty(phase)) return;
            try
            {
                lock (gate)
                {
                    // Record bypasses openPhases, so it can be mixed with Begin and End for the
                    // same name, and both add to one total.
                    AddLocked(phase, milliseconds, false);
                }
                WritePhase(phase, milliseconds);
            }
            catch (Exception) { }
        }

        public void Mark(string milestone)
        {
            if (string.IsNullOrEmpty(milestone)) return;
            // Milestones are logged with the time since construction, e.g. "TIMING logon#3 @pin
            // +412ms", and they don't appear in the summary.
            Write(string.Format(CultureInfo.InvariantCulture, "{0} @{1} +{2:F0}ms",
                runId, milestone, ElapsedMS));
        }

        /// <summary>Close any open phase, then write the roll-up. Safe to call more than once.</summary>
        public void Complete(string outcome)
        {
            try
            {
                string summary;
                lock (gate)
                {
                    if (summarised) return;
                    summarised = true;

                    DateTime nowUtc = DateTime.UtcNow;
                    foreach (KeyValuePair<string, DateTime> open in openPhases)
                    {
                        // Phases still open are all closed at the same instant and flagged, so the
                        // summary marks them "(open)".
                        AddLocked(open.Key, nowUtc.Subtract(open.Value).TotalMilliseconds, true);
                    }
                    openPhases.Clear();

                    // The summary is built under the lock so it reads a consistent snapshot; it is
                    // written only after the lock is released.
                    summary = BuildSummaryLocked(outcome, nowUtc);
                }
                Write(summary);
            }
            catch (Exception) { }
        }

        // callers hold gate
        private void AddLocked(string phase, double milliseconds, bool unclosed)
        {
            PhaseTotal total;
            // The first time a name is seen, it is appended to phaseOrder, which fixes its
            // position in the summary; later additions only raise TotalMS and Count.
            if (!phaseTotals.TryGetValue(phase, out total))
            {
                total = new PhaseTotal();
                phaseTotals[phase] = total;
                phaseOrder.Add(phase);
            }
            total.TotalMS += milliseconds;
            total.Count++;
            if (unclosed) total.Unclosed = true;
        }

        // callers hold gate
        private string BuildSummaryLocked(string outcome, DateTime nowUtc)
        {
            StringBuilder sb = new StringBuilder();
            // Example: run logon#2 lasting 1500ms, with phase net recorded twice for 300ms in all
            // and phase ui still open at 40ms, gives "logon#2 TOTAL 1500ms outcome=ok | net 300ms
            // x2 | ui 40ms (open)".
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} TOTAL {1:F0}ms outcome={2}",
                runId, nowUtc.Subtract(startedUtc).TotalMilliseconds,
                string.IsNullOrEmpty(outcome) ? "unknown" : outcome);

            foreach (string phase in phaseOrder)
            {
                PhaseTotal total = phaseTotals[phase];
                sb.AppendFormat(CultureInfo.InvariantCulture, " | {0} {1:F0}ms", phase, total.TotalMS);
                // The count suffix appears only for phases recorded more than once.
                if (total.Count > 1)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, " x{0}", total.Count);
                }
                if (total.Unclosed) sb.Append(" (open)");
            }
            return sb.ToString();
        }

        private void WritePhase(string phase, double milliseconds)
        {
            Write(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:F0}ms",
                runId, phase, milliseconds));
        }

        private void Write(string message)
        {
            try
            {
                // Without a logger every write does nothing, but timings are still collected.
                if (logger == null) return;
                logger.Info(Prefix + " " + message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mutable accumulator, one per phase name, touched only under gate.
        /// </summary>
        private sealed class PhaseTotal
        {
            public double TotalMS;
            public int Count;
            public bool Unclosed;
        }
    }
}
