using System;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    /// <summary>
    /// Lockout is time-limited, and the directory does not do the clock for you: a lockout whose
    /// duration has passed still carries its lockoutTime. Owning the clock makes the tool report
    /// the state the account is actually in.
    /// </summary>
    internal static class AdLockout
    {
        /// <summary>A lockoutTime at or below this means the account is not locked.</summary>
        private const long MinimumFileTime = 0L;

        /// <summary>
        /// True while the lockout still runs: timestamped, and not yet counted out against the
        /// duration. A zero duration is the account policy's "does not unlock" setting.
        /// </summary>
        internal static bool IsLockedOut(long lockoutTimeTicks, long lockoutDurationTicks, DateTime utcNow)
        {
            // Zero, or a negative value, means the account is not locked, whatever the duration
            // says.
            if (lockoutTimeTicks <= MinimumFileTime) return false;
            // Zero is read before any arithmetic, so a lockout that never ends is never given an
            // end time.
            if (lockoutDurationTicks == 0) return true;

            long lockoutEnd;
            try
            {
                // The duration is taken as a magnitude, so a negative policy interval and a
                // positive one give the same window.
                var window = Math.Abs(lockoutDurationTicks);
                // Checked so a sum past long.MaxValue throws instead of wrapping to a negative end
                // time that would read as already over.
                lockoutEnd = checked(lockoutTimeTicks + window);
            }
            catch (OverflowException)
            {
                // A lockout that points past the top of the filetime range cannot have run out yet.
                return true;
            }

            long now;
            try
            {
                // Throws for a time before 1601 UTC, which is caught below.
                now = utcNow.ToFileTimeUtc();
            }
            catch (ArgumentException)
            {
                // When the clock cannot be placed, the lockout is taken to still run.
                return true;
            }
            // The lockout ends at exactly lockoutTime + window, so at that tick the account
            // already reads as unlocked.
            return now < lockoutEnd;
        }

        /// <summary>
        /// Null when the account is not locked, otherwise a sentence that says which of the two
        /// things is true - that it will clear itself at a stated moment, or that it never will.
        /// </summary>
        internal static string Describe(long lockoutTimeTicks, long lockoutDurationTicks, DateTime utcNow)
        {
            // Null means not locked and matches IsLockedOut exactly, so the two can never disagree
            // about lockout.
            if (!IsLockedOut(lockoutTimeTicks, lockoutDurationTicks, utcNow)) return null;

            string locked;
            try
            {
                // A lockoutTime too large to place as a date still counts as locked, so the
                // sentence drops the time.
                locked = DateTime.FromFileTimeUtc(lockoutTimeTicks).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            }
            catch (ArgumentOutOfRangeException)
            {
                return "This account is locked out.";
            }

            if (lockoutDurationTicks == 0)
                return "This account is locked out (since " + locked + "). This domain does not unlock " +
                       "accounts automatically - it stays locked until it is unlocked here.";

            // IsLockedOut reads an overflowing window as still locked, so an end that cannot be
            // computed here drops the unlock time from the sentence.
            long lockoutEnd;
            try
            {
                lockoutEnd = checked(lockoutTimeTicks + Math.Abs(lockoutDurationTicks));
            }
            catch (OverflowException)
            {
                return "This account is locked out (since " + locked + ").";
            }
            string until;
            try
            {
                // The end can fit in a long but still lie past the largest DateTime; the sentence
                // then omits the unlock time.
                until = DateTime.FromFileTimeUtc(lockoutEnd).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            }
            catch (ArgumentOutOfRangeException)
            {
                return "This account is locked out (since " + locked + ").";
            }
            return $"This account is locked out (since {locked}). It unlocks by itself at {until}.";
        }
    }
}
