namespace Dalrenor.Generation
{
    /// <summary>
    /// Owns the composer-bound hosted quote lifecycle. Callers supply the draft context and
    /// retain authority for creating the request and applying its response.
    /// </summary>
    public sealed class GenerationDraftQuote
    {
        private object? _project;
        private string? _owner;

        public long Revision { get; private set; }
        public long? InFlightRevision { get; private set; }
        /// <summary>
        /// True only while the quote started by the latest BeginQuote is outstanding; any
        /// Invalidate bumps Revision, so a pending request stops counting as quoting the moment the
        /// draft changes.
        /// </summary>
        public bool IsQuoting => InFlightRevision == Revision;
        public string? QuoteId { get; private set; }
        public int Credits { get; private set; }
        public DateTimeOffset ExpiresAt { get; private set; }

        public void SetContext(object? project, string owner)
        {
            // Project is compared by reference and owner by value; re-setting the same context
            // keeps the current quote instead of forcing a new revision.
            if (ReferenceEquals(_project, project) && _owner == owner) return;
            _project = project;
            _owner = owner;
            Invalidate();
        }

        public void Invalidate()
        {
            Revision++;
            InFlightRevision = null;
            QuoteId = null;
            Credits = 0;
            ExpiresAt = default;
        }

        public long BeginQuote()
        {
            // Starting a quote discards the previous quote and moves to a new revision, e.g.
            // Revision 4 becomes 5 and 5 is returned as the token for Accept and EndQuote.
            Invalidate();
            InFlightRevision = Revision;
            return Revision;
        }

        public void EndQuote(long revision)
        {
            // Ignores stale revisions so finishing an old request never clears the marker of a
            // newer one.
            if (InFlightRevision == revision)
                InFlightRevision = null;
        }

        /// <summary>
        /// Applies a quote response only if it belongs to the current revision; a response for an
        /// older revision returns false and leaves state untouched, so a slow reply can't overwrite
        /// a newer draft. The in-flight marker clears before validation, so a blank id, negative
        /// credits or an already-expired quote still ends the spinner but stores nothing.
        /// </summary>
        public bool Accept(long revision, string? id, int credits, DateTimeOffset expiry, DateTimeOffset now)
        {
            if (revision != Revision) return false;
            InFlightRevision = null;
            if (string.IsNullOrWhiteSpace(id) || credits < 0 || expiry <= now) return false;

            QuoteId = id;
            Credits = credits;
            ExpiresAt = expiry;
            return true;
        }

        /// <summary>
        /// A quote with zero credits is still valid; expiry is exclusive, so a quote is invalid at
        /// the exact ExpiresAt instant.
        /// </summary>
        public bool IsValid(DateTimeOffset now) => QuoteId is not null && ExpiresAt > now;
    }
}
