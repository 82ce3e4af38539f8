/*
 * Wraps an Active Directory write in change-log entries: a "begin" entry is appended before the
 * write runs, and a result entry is appended after it, whether the write returns, refuses or
 * throws. Run covers a single write, with any added group memberships logged afterwards as
 * separate entries. RunSteps covers a multi-step copy, where the account entry is appended as soon
 * as the create step reports and later steps are logged as they arrive. When a write throws, the
 * first failed append's reason is attached to the exception through Mark, and FailedText reads
 * that mark back to decide whether to append its own entry. When a write returns, the reason is
 * folded into the returned chunks instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEFEN.Remote.Lib.AgentTools;
using SYNEFEN.Remote.SignalR.Client.Audit;

namespace SYNEFEN.Remote.SignalR.Client.Toolproviders
{
    internal static class AdAuditFlow
    {
        internal const string RecordedKey = "synefen.audit.recorded";

        internal const string UnavailableKey = "synefen.audit.unavailable";

        /// <summary>
        /// Used in place of a null membership list, so the describer and the loop never receive
        /// null.
        /// </summary>
        private static readonly string[] NoGroups = Array.Empty<string>();

        /// <summary>
        /// The before-state is read and the begin entry appended before write() runs, so the intent
        /// is on record before the directory changes.
        /// </summary>
        internal static List<AgentToolResultChunk> Run(string action, IReadOnlyDictionary<string, string> p, ChangeLogEntry begin, IAdAuditDirectory ad, Func<ChangeLogEntry, ChangeLogWriteResult> append, Func<List<AgentToolResultChunk>> write, Func<Exception, bool> connectionLost, IReadOnlyList<string>? membershipsAdded = null)
        {
            var plan = AdChangeDescriber.PlanFor(action, p);
            var before = ad.ReadBefore(plan);

            begin.Phase = "begin";
            begin.Action = action;
            // Keeps the caller's BindAs when the directory reports no bound identity.
            begin.BindAs = ad.BoundIdentity ?? begin.BindAs;
            begin.Dc = ad.DcHostName;
            AdChangeDescriber.DescribeBegin(begin, action, p, before);

            var begun = append(begin);
            List<AgentToolResultChunk> chunks;
            try
            {
                chunks = write();
            }
            catch (Exception ex)
            {
                // The failure entry is built from the begin entry, so it carries the same action,
                // identity and DC, and Classify is told whether the exception counts as a lost
                // connection.
                var refused = begin.AsResult();
                AdChangeDescriber.Apply(refused, AdChangeDescriber.Classify(action, p, ex, connectionLost(ex)));

                // A partial write can leave an object behind, so its DN and a freshly read
                // objectGUID go on the entry to make the leftover traceable.
                if (ex is AdPartialWriteException partial && partial.LeftBehind != null)
                {
                    refused.Object ??= new ChangeLogObject();
                    refused.Object.Dn = partial.LeftBehind;
                    refused.Object.Guid = ad.ReadAfter(partial.LeftBehind, new[] { "objectGUID" }).Guid;
                }

                AdChangeDescriber.NoteMembershipsAdded(refused, membershipsAdded ?? NoGroups);
                var written = append(refused);
                // AppendMemberships is evaluated as an argument, so membership entries are
                // appended even when the begin or failure append failed, and Unrecorded then keeps
                // a single reason.
                Mark(ex, Unrecorded(begun, written, AppendMemberships(action, p, begin, ad, append, membershipsAdded)));

                // Rethrows the original exception, already marked, with its stack trace intact.
                throw;
            }

            var result = begin.AsResult();
            // The first chunk with a non-empty Error counts as a refusal: the write returned
            // normally, but the change was not made.
            var refusal = chunks.Select(c => c.Error).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            if (refusal != null)
            {
                AdChangeDescriber.Apply(result, AdChangeDescriber.Refused(refusal));
            }
            else
            {
                var lines = chunks.SelectMany(c => c.Lines).ToList();
                // For creates, the first output line names the new object; for every other action,
                // the plan's DN is the subject.
                var subject = AdChangeDescriber.IsCreate(action) ? lines.FirstOrDefault() : plan.Dn;
                // When the plan asks for no post-read attributes, no read happens and after stays
                // null.
                var after = plan.PostRead.Count > 0 ? ad.ReadAfter(subject, plan.PostRead) : null;
                AdChangeDescriber.DescribeSuccess(result, action, lines, after);
            }

            AdChangeDescriber.NoteMembershipsAdded(result, membershipsAdded ?? NoGroups);

            var done = append(result);
            var unrecorded = Unrecorded(begun, done, AppendMemberships(action, p, begin, ad, append, membershipsAdded));
            // If every append succeeded, the chunks are returned unchanged; otherwise they carry a
            // note with the reason, tagged "active-directory".
            return unrecorded == null ? chunks : ChangeLogPolicy.WithUnavailable(chunks, unrecorded, "active-directory");
        }

        internal static List<AgentToolResultChunk> RunSteps<TPlan>(string action, IReadOnlyDictionary<string, string> p, ChangeLogEntry begin, IAdAuditDirectory ad, Func<ChangeLogEntry, ChangeLogWriteResult> append, Func<TPlan> prepare, Action<ChangeLogEntry, TPlan> describeBegin, Action<TPlan, Action<AdCopyPolicy.CopyStep>> execute, Func<Exception, bool> connectionLost, Func<List<AdCopyPolicy.CopyStep>, List<AgentToolResultChunk>> answer)
            where TPlan : AdCopyPolicy.ICopyPlan
        {
            var plan = prepare();
            begin.Phase = "begin";
            begin.Action = action;
            begin.BindAs = ad.BoundIdentity ?? begin.BindAs;
            begin.Dc = ad.DcHostName;
            describeBegin(begin, plan);

            var begun = append(begin);
            var steps = new List<AdCopyPolicy.CopyStep>();
            ChangeLogWriteResult? account = null;
            string? newGuid = null;
            string? stepsUnrecorded = null;
            try
            {
                // Each reported step is kept for answer(); only the log entries depend on whether
                // the account entry exists yet.
                execute(plan, step =>
                {
                    steps.Add(step);
                    if (!account.HasValue)
                    {
                        // Steps before "create" are collected but not logged; the create step
                        // reads the new object so its GUID can go on every later step line.
                        if (step.Step != "create")
                        {
                            return;
                        }

                        var created = ad.ReadAfter(plan.NewDn, plan.PostRead);
                        newGuid = created.Guid;
                        account = append(AdChangeDescriber.CopyAccountResult(begin, plan, created));
                        return;
                    }

                    foreach (var line in AdChangeDescriber.CopyStepLines(begin, action, plan, step, newGuid, ad.ReadAfter))
                    {
                        var written = append(line);
                        // Only the first failed step append's reason is kept, and later failures
                        // do not overwrite it.
                        if (!written.Ok && stepsUnrecorded == null)
                        {
                            stepsUnrecorded = written.Reason;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // If the create step never reported, a failed-account entry is appended here;
                // otherwise the account entry already written stands as the result.
                if (!account.HasValue)
                {
                    var failed = AdChangeDescriber.CopyAccountFailed(begin, action, p, ex, connectionLost(ex));
                    if (ex is AdPartialWriteException partial && partial.LeftBehind != null)
                    {
                        failed.Object ??= new ChangeLogObject();
                        failed.Object.Dn = partial.LeftBehind;
                        failed.Object.Guid = ad.ReadAfter(partial.LeftBehind, new[] { "objectGUID" }).Guid;
                    }

                    Mark(ex, Unrecorded(begun, append(failed), stepsUnrecorded));
                }
                else
                {
                    Mark(ex, Unrecorded(begun, account.Value, stepsUnrecorded));
                }

                throw;
            }

            // With no account entry, no step lines were ever appended, so stepsUnrecorded is still
            // null and only a failed begin append can be reported.
            var unrecorded = !account.HasValue
                ? (begun.Ok ? stepsUnrecorded : begun.Reason)
                : Unrecorded(begun, account.Value, stepsUnrecorded);
            var chunks = answer(steps);
            return unrecorded == null ? chunks : ChangeLogPolicy.WithUnavailable(chunks, unrecorded, "active-directory");
        }

        /// <summary>
        /// Appends one entry per group, each with that group's base attributes as read after the
        /// change, and returns the earliest failure reason, or null when all succeed or there are
        /// no groups.
        /// </summary>
        private static string? AppendMemberships(string action, IReadOnlyDictionary<string, string> p, ChangeLogEntry begin, IAdAuditDirectory ad, Func<ChangeLogEntry, ChangeLogWriteResult> append, IReadOnlyList<string>? groups)
        {
            string? unrecorded = null;
            foreach (var group in groups ?? NoGroups)
            {
                var after = ad.ReadAfter(group, AdChangeDescriber.BaseAttributes);
                var written = append(AdChangeDescriber.MembershipAdded(begin, action, p, group, after));
                unrecorded ??= written.Ok ? null : written.Reason;
            }

            return unrecorded;
        }

        internal static string FailedText(Exception ex, string text, Func<ChangeLogEntry> describe, Func<ChangeLogEntry, ChangeLogWriteResult> append)
        {
            // A mark showing the exception was already recorded skips the append, so the same
            // failure is not logged twice.
            ReadMark(ex, out var recorded, out var unavailable);
            if (!recorded)
            {
                var written = append(describe());
                if (!written.Ok)
                {
                    unavailable = written.Reason;
                }
            }

            return unavailable == null ? text : ChangeLogPolicy.WithUnavailable(text, unavailable);
        }

        /// <summary>
        /// A failed result append outranks a failed begin append, which outranks a membership
        /// failure; for example, if begin is Ok and done fails with reason R, the method returns R,
        /// and if both are Ok it returns the memberships reason or null.
        /// </summary>
        private static string? Unrecorded(ChangeLogWriteResult begun, ChangeLogWriteResult done, string? memberships)
        {
            if (done.Ok)
            {
                return begun.Ok ? memberships : begun.Reason;
            }

            return done.Reason;
        }

        internal static void Mark(Exception ex, string? unavailable) => ToolAuditFlow.Mark(ex, unavailable);

        internal static void ReadMark(Exception ex, out bool recorded, out string? unavailable) => ToolAuditFlow.ReadMark(ex, out recorded, out unavailable);
    }
}
