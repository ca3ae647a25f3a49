/*
 * Defines three records that carry report mail data with init-only properties: ReportMailInfo
 * bundles a mode, an optional destination id, an allowed flag, a note and two lists, one of
 * ReportMailDestination values and one of ReportMailMonth entries, while ReportMailTestResult
 * stands alone with three strings. Each record's constructor copies every argument into a
 * same-named property, and a matching Deconstruct hands them back in the same order. Nothing is
 * validated, so nulls and any string values pass through unchanged.
 */
using System.Collections.Generic;
using PrinterPier.Core.Config;

namespace PrinterPier.Core.ReportMail
{
    /// <summary>
    /// One archived month entry of the report mail history.
    /// </summary>
    public sealed record ReportMailMonth
    {
        /// <summary>
        /// Month, MonthName, Status, Reason and Kind are all strings, so swapping arguments here or
        /// in Deconstruct compiles and silently mixes values; keep both orders identical.
        /// </summary>
        public ReportMailMonth(string Month, string MonthName, string Status, string Reason, int Attempts, DateTimeOffset? LastUtc, DateTimeOffset? NextUtc, string Kind)
        {
            this.Month = Month;
            this.MonthName = MonthName;
            this.Status = Status;
            this.Reason = Reason;
            this.Attempts = Attempts;
            this.LastUtc = LastUtc;
            this.NextUtc = NextUtc;
            this.Kind = Kind;
        }

        public string Month { get; init; }

        public string MonthName { get; init; }

        public string Status { get; init; }

        public string Reason { get; init; }

        public int Attempts { get; init; }

        /// <summary>
        /// Both timestamps may be null; the UTC names are not enforced, since a DateTimeOffset
        /// keeps whatever offset it was given.
        /// </summary>
        public DateTimeOffset? LastUtc { get; init; }

        public DateTimeOffset? NextUtc { get; init; }

        public string Kind { get; init; }

        /// <summary>
        /// Lets callers write var (month, name, status, reason, attempts, last, next, kind) =
        /// entry; in constructor order.
        /// </summary>
        public void Deconstruct(out string Month, out string MonthName, out string Status, out string Reason, out int Attempts, out DateTimeOffset? LastUtc, out DateTimeOffset? NextUtc, out string Kind)
        {
            Month = this.Month;
            MonthName = this.MonthName;
            Status = this.Status;
            Reason = this.Reason;
            Attempts = this.Attempts;
            LastUtc = this.LastUtc;
            NextUtc = this.NextUtc;
            Kind = this.Kind;
        }
    }

    /// <summary>
    /// Outgoing-mail config + history payload.
    /// </summary>
    public sealed record ReportMailInfo
    {
        /// <summary>
        /// The two lists are stored by reference, so later changes to the caller's lists show
        /// through this record.
        /// </summary>
        public ReportMailInfo(ReportMailMode Mode, Guid? DestinationId, bool Allowed, string Note, List<ReportMailDestination> Destinations, List<ReportMailMonth> Months)
        {
            this.Mode = Mode;
            this.DestinationId = DestinationId;
            this.Allowed = Allowed;
            this.Note = Note;
            this.Destinations = Destinations;
            this.Months = Months;
        }

        public ReportMailMode Mode { get; init; }

        /// <summary>
        /// Nothing here checks that a non-null id matches any entry in Destinations.
        /// </summary>
        public Guid? DestinationId { get; init; }

        public bool Allowed { get; init; }

        public string Note { get; init; }

        public List<ReportMailDestination> Destinations { get; init; }

        public List<ReportMailMonth> Months { get; init; }

        public void Deconstruct(out ReportMailMode Mode, out Guid? DestinationId, out bool Allowed, out string Note, out List<ReportMailDestination> Destinations, out List<ReportMailMonth> Months)
        {
            Mode = this.Mode;
            DestinationId = this.DestinationId;
            Allowed = this.Allowed;
            Note = this.Note;
            Destinations = this.Destinations;
            Months = this.Months;
        }
    }

    /// <summary>
    /// Result of a report mail smoke test.
    /// </summary>
    public sealed record ReportMailTestResult
    {
        /// <summary>
        /// All three parameters are strings, so their order is not checked by the compiler and must
        /// match Deconstruct below.
        /// </summary>
        public ReportMailTestResult(string Outcome, string Message, string FailureKind)
        {
            this.Outcome = Outcome;
            this.Message = Message;
            this.FailureKind = FailureKind;
        }

        public string Outcome { get; init; }

        public string Message { get; init; }

        public string FailureKind { get; init; }

        public void Deconstruct(out string Outcome, out string Message, out string FailureKind)
        {
            Outcome = this.Outcome;
            Message = this.Message;
            FailureKind = this.FailureKind;
        }
    }
}
