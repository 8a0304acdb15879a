using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Hi.Licenses
{
    /// <summary>
    /// The training caps - the C# face of the native locker's
    /// resolution and step enforcement: a working-resolution ceiling
    /// ratio and a training-step allowance.
    /// </summary>
    public static class LicenseCaps
    {
        /// <summary>
        /// The working-resolution ceiling ratio. 0 = none.
        /// </summary>
        public static int ResolutionCapRatio => resolution_cap_ratio();

        /// <summary>
        /// The session's training-step allowance (0 = none).
        /// </summary>
        public static int StepCap => step_cap();

        /// <summary>Total steps consumed (0 = none).</summary>
        public static int StepsTaken => steps_taken();

        /// <summary>True when a working-resolution ceiling is installed.</summary>
        public static bool HasResolutionCap => resolution_cap_ratio() > 0;

        /// <summary>True when a step allowance is installed.</summary>
        public static bool HasStepCap => step_cap() > 0;

        /// <summary>
        /// The lease's remaining train-step allowance
        /// (<c>-1</c> = unavailable in this native).
        /// </summary>
        public static long LeaseStepsLeft { get { try { return lease_steps_left(); } catch (EntryPointNotFoundException) { return -1; } } }

        /// <summary>
        /// Consume one training step and report the grant.
        /// </summary>
        public static StepGrant ConsumeStep(int residentSteps) =>
            StepGrantOf(step_consume(residentSteps));

        /// <summary>
        /// Map a <c>locker.step_consume</c> code to the C<b>#</b> surface. A
        /// code outside the known set is surfaced loudly, never mapped silently.
        /// </summary>
        public static StepGrant StepGrantOf(int nativeCode)
        {
            StepGrant r;
            switch (nativeCode)
            {
                case 1: r = StepGrant.Granted; break;
                case 0: r = StepGrant.CapReached; break;
                case -1: r = StepGrant.LeaseExpired; break;
                case -2: r = StepGrant.LeaseStepsExhausted; break;
                // An unknown code throws, so a status this mapping does not know is never read as
                // a grant or a refusal.
                default: throw new InvalidOperationException($"Hi locker.step_consume unexpected status {nativeCode}");
            }
            return r;
        }

        /// <summary>
        /// Reset the consumption counter to the session's resident steps.
        /// </summary>
        public static void ResetStepCount(int residentSteps) => step_reset(residentSteps);

        /// <summary>
        /// Tighten the lease's train-step authority DOWN to
        /// <paramref name="left"/>. A missing native entry is ignored.
        /// </summary>
        public static void TightenLeaseSteps(long left)
        {
            // Unlike ConsumeStep, this call tolerates a native library without the export and
            // simply skips the tightening.
            try { lease_steps_tighten(left); }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// THE LICENSED GRID WIDTH: the grid width for the given reference
        /// size, clamped by the lease's resolution cap.
        /// </summary>
        public static double LicensedGridWidth_mm(double referenceSize_mm) =>
            licensed_grid_width(referenceSize_mm);

        /// <summary>
        /// Test hook: tighten the install's caps to the given values and
        /// report whether the native accepted them.
        /// </summary>
        public static bool TightenForTest(int resolutionCapRatio, int stepCap) =>
            tighten_caps(resolutionCapRatio, stepCap) != 0;

        /// <summary>
        /// Test hook: tighten the lease's step axis DOWN to
        /// <paramref name="steps"/> and report whether the native accepted it.
        /// </summary>
        public static bool TightenLeaseStepsForTest(long steps) =>
            lease_steps_tighten_for_test(steps) != 0;

        /// <summary>Release the test tightening back to open.</summary>
        public static void ReleaseTestCaps() => release_test_caps();

        /// <summary>
        /// Only the lease step entries are wrapped for EntryPointNotFoundException. A native
        /// library lacking any of the other entries throws on first use.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "locker__resolution_cap_ratio")] static extern int resolution_cap_ratio();
        [DllImport("core.dll", EntryPoint = "locker__step_cap")] static extern int step_cap();
        [DllImport("core.dll", EntryPoint = "locker__steps_taken")] static extern int steps_taken();
        [DllImport("core.dll", EntryPoint = "locker__step_consume")] static extern int step_consume(int residentSteps);
        [DllImport("core.dll", EntryPoint = "locker__step_reset")] static extern void step_reset(int residentSteps);
        /// <summary>
        /// A nonzero native return means the caps were accepted.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "locker__tighten_caps")] static extern int tighten_caps(int resolutionCapRatio, int stepCap);
        [DllImport("core.dll", EntryPoint = "locker__release_test_caps")] static extern void release_test_caps();
        [DllImport("core.dll", EntryPoint = "locker__lease_steps_left")] static extern long lease_steps_left();
        [DllImport("core.dll", EntryPoint = "locker__lease_steps_tighten")] static extern void lease_steps_tighten(long left);
        [DllImport("core.dll", EntryPoint = "locker__lease_steps_tighten_for_test")] static extern int lease_steps_tighten_for_test(long left);
        /// <summary>
        /// This entry comes from the cbtr export set, not the locker set, so it must be present in
        /// the same core.dll.
        /// </summary>
        [DllImport("core.dll", EntryPoint = "cbtr__licensed_grid_width")] static extern double licensed_grid_width(double referenceSize_mm);
    }
}
