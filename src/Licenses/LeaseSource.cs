using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Hi.Licenses
{
    /// <summary>
    /// The copy's lease lifecycle - the C# face of the native locker's
    /// lease. A copy keyed as a LEASE is enforced by a signed clock grant;
    /// an UNKEYED copy resolves in SENTINEL mode and is not constrained here.
    /// Enforcement is <see cref="Use"/>, called where the user acts.
    /// </summary>
    public static class LeaseSource
    {
        static volatile string StopReasonField;

        /// <summary>
        /// The reason the lease last stopped. Null while a session has
        /// never been stopped.
        /// </summary>
        public static string StopReason {
            get => StopReasonField;
            set => StopReasonField = value;
        }

        static volatile CloudStepHint CloudStepHintField;

        /// <summary>
        /// The server's last grant-clock push.
        /// </summary>
        public static CloudStepHint CloudStepHint {
            get => CloudStepHintField;
            set => CloudStepHintField = value;
        }

        /// <summary>
        /// True when this copy runs as a signed lease; false under the
        /// SENTINEL (unkeyed compatibility path).
        /// </summary>
        public static bool IsActive => State != LeaseState.SentinelMode;

        /// <summary>
        /// CALL-SITE GATE: throw unless the native locker authorises the
        /// session (<c>locker.use_lease</c>). Call this where the user acts.
        /// </summary>
        public static void Use()
        {
            int status = use_lease();
            switch (status)
            {
                // Only code 1 lets the action go ahead. Code 0 is a refusal, and any unknown code
                // also throws, so an unrecognised status denies the action instead of allowing it.
                case 0: throw new InvalidOperationException("The Hi session is not authorised (locker.use_lease).");
                case 1: return;
                // A missing verifier (-9) gets its own exception type, so callers can tell it
                // apart from a refusal.
                case -9: throw new PlatformNotSupportedException("Hi locker lease verifier is unavailable.");
                default: throw new InvalidOperationException($"Hi locker.use_lease unexpected status {status}");
            }
        }

        /// <summary>
        /// INSTALL the server's grant: the signed grant, the server's
        /// remaining seconds and the machine id.
        /// </summary>
        public static LeaseInstallResult Install(string jws, int remainingSeconds, string midB64u)
        {
            ArgumentNullException.ThrowIfNull(jws);
            ArgumentNullException.ThrowIfNull(midB64u);
            var r = lease_install(jws, remainingSeconds, midB64u);
            // An undefined native code throws here rather than being cast into an enum value that
            // Message could only show through its default branch.
            if (!Enum.IsDefined((LeaseInstallResult)r))
                throw new InvalidOperationException($"Hi locker.lease_install unexpected status {r}");
            return (LeaseInstallResult)r;
        }

        /// <summary>
        /// Human line for an install result.
        /// </summary>
        public static string Message(LeaseInstallResult result) {
            switch(result)
            {
                case LeaseInstallResult.Valid:            return "The Hi lease grant was installed.";
                case LeaseInstallResult.Expired:          return "The Hi lease grant has expired.";
                case LeaseInstallResult.NotInLeaseMode:   return "This Hi copy is not running as a lease.";
                case LeaseInstallResult.Malformed:        return "The Hi lease grant is malformed.";
                case LeaseInstallResult.KidNotPinned:     return "The Hi lease grant's signing key is not pinned.";
                case LeaseInstallResult.BadSignature:     return "The Hi lease grant's signature is invalid.";
                case LeaseInstallResult.WrongType:        return "The Hi lease grant has the wrong type.";
                case LeaseInstallResult.WrongMid:         return "The Hi lease grant belongs to another machine.";
                case LeaseInstallResult.PinExpired:       return "The Hi lease signing key pin has expired.";
                case LeaseInstallResult.BadPayload:       return "The Hi lease grant's payload is invalid.";
                case LeaseInstallResult.NoVerifier:       return "Hi locker lease verifier is unavailable.";
                default:                                  return $"Hi lease unexpected install result {(int)result}";
            }
        }

        /// <summary>The current lease state.</summary>
        public static LeaseState State { get {
            int raw;
            try { raw = lease_state(); }
            catch (EntryPointNotFoundException) { return LeaseState.SentinelMode; }
            // An unknown native value throws rather than becoming an undefined enum member.
            if (!Enum.IsDefined((LeaseState)raw))
                throw new InvalidOperationException($"Hi locker.lease_state unexpected value {raw}");
            return (LeaseState)raw;
        } }

        /// <summary>The lease's remaining seconds (-1 = no clock open).</summary>
        public static int SecondsLeft {
            // -1 also covers a native library that lacks this export, not only a closed clock.
            get { try { return lease_seconds_left(); } catch (EntryPointNotFoundException) { return -1; } }
        }

        /// <summary>
        /// Starts true, so the feature counts as claimed until a plan notes otherwise.
        /// </summary>
        static volatile bool FeedbackModeField = true;

        /// <summary>
        /// The plan's feedback-mode claim. Defaults <c>true</c> until the
        /// plan notes otherwise.
        /// </summary>
        public static bool FeedbackModeInPlan => FeedbackModeField;

        /// <summary>Note the plan's feedback-mode claim.</summary>
        public static void NoteFeedbackModeInPlan(bool included) => FeedbackModeField = included;

        /// <summary>
        /// Touched only through Interlocked, so the 64-bit reads and writes stay whole across
        /// threads. -1 means no grant has been noted.
        /// </summary>
        static long FbStepsLeft = -1;
        static long FbWeekResetUtc;

        /// <summary>
        /// The plan's feedback budget - <c>-1</c> until a grant is noted.
        /// </summary>
        public static long FeedbackStepsLeft => Interlocked.Read(ref FbStepsLeft);

        /// <summary>The moment the budget resets (UTC), null until a grant lands.</summary>
        public static DateTime? FeedbackWeekResetUtc
        {
            get { long ticks = Interlocked.Read(ref FbWeekResetUtc); return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc); }
        }

        /// <summary>Note the plan's feedback budget and its reset time.</summary>
        public static void NoteFeedbackGrant(long? grant, DateTime? weekResetUtc)
        {
            // A null grant brings back the -1 "unreported" marker. A negative grant is clamped to
            // 0, so it reads as spent, never as unreported.
            Interlocked.Exchange(ref FbStepsLeft, grant == null ? -1 : Math.Max(0L, grant.Value));
            // Stored as UTC ticks, with 0 meaning no reset time. The getter turns 0 back into
            // null.
            Interlocked.Exchange(ref FbWeekResetUtc, weekResetUtc == null ? 0 : weekResetUtc.Value.ToUniversalTime().Ticks);
        }

        /// <summary>
        /// Tighten the budget DOWN to <paramref name="left"/> if it is looser;
        /// never widens it, and leaves an unreported (<c>-1</c>) budget alone.
        /// </summary>
        public static void TightenFeedbackSteps(long left)
        {
            // A negative input is clamped to 0 so it can never be stored as the -1 "unreported"
            // marker.
            left = Math.Max(0L, left);
            for (; ; )
            {
                long cur = Interlocked.Read(ref FbStepsLeft);
                // A negative current value means no grant has been noted, and tightening never
                // creates a budget. An equal or larger value never widens it. Example: current 10,
                // left 4 stores 4; current 4, left 10 keeps 4.
                if (cur < 0 || left >= cur) return;
                // If another thread changed the budget between the read and the swap, loop and
                // retry, so a concurrent grant or take is not overwritten.
                if (Interlocked.CompareExchange(ref FbStepsLeft, left, cur) == cur) return;
            }
        }

        /// <summary>
        /// Spend one feedback step locally: decrement the budget iff it is
        /// positive. Returns false when the budget is empty or unreported.
        /// </summary>
        public static bool TakeFeedbackStep()
        {
            for (; ; )
            {
                long cur = Interlocked.Read(ref FbStepsLeft);
                // Both 0 (spent) and -1 (unreported) refuse, so the budget never drops below zero.
                if (cur <= 0) return false;
                // Compare-and-swap means two threads taking from a budget of 1 get exactly one
                // step between them.
                if (Interlocked.CompareExchange(ref FbStepsLeft, cur - 1, cur) == cur) return true;
            }
        }

        /// <summary>
        /// Fires (synchronously, on the raising thread) when the lease is
        /// restored. A throwing subscriber is survived.
        /// </summary>
        public static event Action LeaseRestored;

        /// <summary>Raise <see cref="LeaseRestored"/> exception-safe; returns
        /// any survived subscriber throws, aggregated.</summary>
        public static AggregateException RaiseLeaseRestored()
        {
            // The delegate is read once, so a subscriber added or removed during the raise neither
            // changes this pass nor turns the field null after the check.
            var subs = LeaseRestored;
            if (subs is null) return null;
            List<Exception> errors = null;
            // Each handler is called on its own, so one that throws does not stop the rest.
            // Returns null when nobody subscribed or nothing threw.
            foreach (Action handler in subs.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { (errors ??= new List<Exception>()).Add(ex); }
            }
            return errors is null ? null : new AggregateException("A LeaseRestored subscriber threw.", errors);
        }

        /// <summary>
        /// Fires (synchronously, on the raising thread) when the lease's
        /// license tier changes. A throwing subscriber is survived.
        /// </summary>
        public static event Action<LeaseTierChange> TierChanged;

        /// <summary>Raise <see cref="TierChanged"/> exception-safe; returns
        /// any survived subscriber throws, aggregated.</summary>
        public static AggregateException RaiseTierChanged(LeaseTierChange change)
        {
            ArgumentNullException.ThrowIfNull(change);
            // Read once for the same reason as in RaiseLeaseRestored. A null change is rejected
            // above, before any handler runs.
            var subs = TierChanged;
            if (subs is null) return null;
            List<Exception> errors = null;
            // Each handler is called on its own, so one throw does not skip later handlers. Their
            // exceptions are collected, not rethrown.
            foreach (Action<LeaseTierChange> handler in subs.GetInvocationList())
            {
                try { handler(change); }
                catch (Exception ex) { (errors ??= new List<Exception>()).Add(ex); }
            }
            return errors is null ? null : new AggregateException("A TierChanged subscriber threw.", errors);
        }

        [DllImport("core.dll", EntryPoint = "locker__use_lease")] static extern int use_lease();
        [DllImport("core.dll", EntryPoint = "locker__lease_install")] static extern int lease_install([MarshalAs(UnmanagedType.LPUTF8Str)] string jws, int remainingSeconds, [MarshalAs(UnmanagedType.LPUTF8Str)] string midB64u);
        [DllImport("core.dll", EntryPoint = "locker__lease_state")] static extern int lease_state();
        [DllImport("core.dll", EntryPoint = "locker__lease_seconds_left")] static extern int lease_seconds_left();
    }
}
