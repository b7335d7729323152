/*
 * Persists feed executions in one Azure table and moves each one through publishing, processing,
 * retry and poison review, using ETag-guarded writes. Each deployment/job pair maps to one hashed
 * partition. That partition holds a slot row per feed, a history row per execution, one
 * processing-lock gate row and the poison rows, so every multi-row change can run as a single
 * partition transaction. A publisher claims slot and history in Publishing under a five-minute
 * token lease and marks them Pending once published. A worker then takes gate, slot and history
 * under a processing token, and renews, completes or records failure. Operators list, inspect,
 * close or replay poison rows; a replay creates a child execution under a new publication claim.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Azure;
using Azure.Data.Tables;
using BraviNor.Base.Entities;
using BraviNor.Base.Interfaces;

namespace BraviNor.Base.Services;

/// <summary>Azure-Table-backed exactly-once execution store.</summary>
internal sealed class TableFeedExecutionStore : IFeedExecutionQueryStore, IFeedExecutionStatusStore, IFeedExecutionStore, IFeedPoisonReviewStore, IFeedProcessingStore
{
    /// <summary>
    /// State names used in writes and comparisons. Publishing marks rows that are reserved but not
    /// yet confirmed as published; Pending is the state MarkPublishedAsync leaves them in.
    /// </summary>
    private const string Publishing = "Publishing";
    private const string Pending = "Pending";
    /// <summary>
    /// Row key of the per-partition gate row. Since the partition is per deployment/job, one live
    /// gate lets only one execution of that job run at a time, whatever its feed.
    /// </summary>
    private const string ProcessingLock = "processing-lock";
    /// <summary>
    /// Column projection for operator queries. It omits MessageJson, tokens and errors, so rows
    /// read with it leave those properties at their defaults and are only fit for display, not for
    /// writing back.
    /// </summary>
    private static readonly string[] QueryProperties = new[]
    {
        "PartitionKey", "RowKey", "DeploymentScope", "JobName", "FeedId",
        "ExecutionId", "State", "Attempt", "CreatedAtUtc", "UpdatedAtUtc",
        "NextAttemptUtc", "ProcessingLeaseUntilUtc"
    };
    /// <summary>
    /// Lifetime of a publication claim. A claim not confirmed by MarkPublishedAsync within it can
    /// be taken over by TryPreparePublicationAsync or RecoverReplayAsync.
    /// </summary>
    private static readonly TimeSpan PublicationLease = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive reading. The same options serialize
    /// and deserialize every stored MessageJson, so writes and reads agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>Reads a bounded active-execution page for an operator's dashboard.</summary>
    public async Task<FeedExecutionQueryPage> GetActiveExecutionsAsync(
        string deploymentScope, string jobName, int pageSize,
        string? continuationToken, CancellationToken cancellationToken)
    {
        // Partition also rejects a blank scope or job, before any paging checks run.
        var partition = Partition(deploymentScope, jobName);
        // Allowed range is 1 to 200, so for example 0 or 201 is rejected.
        if (pageSize is < 1 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }
        // Null asks for the first page. An empty string, or a token longer than 16,384 characters,
        // is rejected rather than sent to the service.
        if (continuationToken is { Length: > 16_384 } or "")
        {
            throw new ArgumentException("Invalid continuation token.", nameof(continuationToken));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // '.' follows '-' in ordinal order, so this range matches exactly the keys that start with
        // 'active-', the slot rows, and skips history, gate and poison rows.
        var filter = TableClient.CreateQueryFilter(
            $"PartitionKey eq {partition} and RowKey ge {"active-"} and RowKey lt {"active."}");
        // Only the first page of the enumeration is read. The caller pages on by passing back the
        // returned continuation token.
        await using var pages = _table.QueryAsync<FeedExecutionEntity>(
            filter, pageSize, QueryProperties, cancellationToken)
            .AsPages(continuationToken, pageSize)
            .GetAsyncEnumerator(cancellationToken);
        // When no page comes back at all, the result is empty and has no continuation token.
        if (!await pages.MoveNextAsync().ConfigureAwait(false))
        {
            return new(Array.Empty<FeedExecutionObservation>(), null,
                _timeProvider.GetUtcNow(), _timeProvider.GetUtcNow());
        }
        var page = pages.Current;
        // Guards against the service returning more rows than requested, which would break the
        // bounded-page contract.
        if (page.Values.Count > pageSize)
        {
            throw new InvalidOperationException("Execution query page exceeded its limit.");
        }
        var observations = new List<FeedExecutionObservation>(page.Values.Count);
        var identities = new HashSet<Guid>();
        // One timestamp classifies every row, so lease liveness is judged the same way across the
        // page. The final GetUtcNow records when the response was assembled.
        var observedAt = _timeProvider.GetUtcNow();
        // Each slot row must sit under the key derived from its own feed, and no two slots may
        // name the same execution. Either breach aborts the whole page.
        foreach (var row in page.Values)
        {
            ValidateQueryRow(row, deploymentScope, jobName, partition);
            if (row.RowKey != Slot(row.FeedId) || !identities.Add(row.ExecutionId))
            {
                throw new InvalidOperationException(
                    "Execution slot identity is inconsistent.");
            }
            observations.Add(ObserveExecution(row, observedAt));
        }
        // An empty token from the service is turned into null, so callers have one end-of-results
        // signal.
        return new(observations.AsReadOnly(),
            string.IsNullOrEmpty(page.ContinuationToken) ? null : page.ContinuationToken,
            observedAt, _timeProvider.GetUtcNow());
    }

    /// <summary>Looks up an exact execution by its stable public identifier.</summary>
    public async Task<FeedExecutionQueryDetail?> GetExecutionAsync(
        string deploymentScope, string jobName, Guid executionId,
        CancellationToken cancellationToken)
    {
        var partition = Partition(deploymentScope, jobName);
        if (executionId == Guid.Empty)
        {
            throw new ArgumentException("Execution ID is required.", nameof(executionId));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Point read of the history row keyed by execution ID, with the same projection, so the
        // detail carries no message body.
        var response = await _table.GetEntityIfExistsAsync<FeedExecutionEntity>(
            partition, Execution(executionId), QueryProperties,
            cancellationToken).ConfigureAwait(false);
        // A missing row gives null rather than an exception.
        if (!response.HasValue)
        {
            return null;
        }
        // Covers a response that reports a value which is nonetheless null.
        var entity = response.Value ?? throw new InvalidOperationException(
            "Execution record is unavailable.");
        ValidateQueryRow(entity, deploymentScope, jobName, partition);
        // The row must describe the requested execution under the requested key. A mismatch is
        // treated as corruption, not as not found.
        if (entity.ExecutionId != executionId
            || entity.RowKey != Execution(executionId))
        {
            throw new InvalidOperationException(
                "Execution history identity is inconsistent.");
        }
        var observedAt = _timeProvider.GetUtcNow();
        return new(ObserveExecution(entity, observedAt), observedAt,
            _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Confirms a projected row belongs to the requested deployment/job partition and carries a
    /// positive feed ID and a non-empty execution ID. Both query paths use it.
    /// </summary>
    private static void ValidateQueryRow(FeedExecutionEntity row, string scope,
        string jobName, string partition)
    {
        if (row.PartitionKey != partition || row.DeploymentScope != scope
            || row.JobName != jobName || row.FeedId <= 0
            || row.ExecutionId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Execution record identity is inconsistent.");
        }
    }

    /// <summary>
    /// Derives the activity label from State and the processing lease. Example: a Running row
    /// leased until 10:05 reads Running at 10:04 and Stale at 10:05, since the comparison is
    /// strict. Running without a lease reads Unknown, as does any state not listed.
    /// </summary>
    private static FeedExecutionObservation ObserveExecution(
        FeedExecutionEntity row, DateTimeOffset observedAt)
    {
        var activity = row.State switch
        {
            "Running" when row.ProcessingLeaseUntilUtc is null => "Unknown",
            "Running" when row.ProcessingLeaseUntilUtc > observedAt => "Running",
            "Running" => "Stale",
            "Pending" or "Publishing" or "Retrying" or "Poisoned" or
                "Quarantining" or "Completed" or "Parked" => "NotRunning",
            _ => "Unknown"
        };
        return new(row.JobName, row.FeedId, row.ExecutionId, row.State,
            row.Attempt, row.CreatedAtUtc, row.UpdatedAtUtc,
            row.NextAttemptUtc, row.ProcessingLeaseUntilUtc, activity);
    }

    /// <inheritdoc />
    public async Task<FeedExecutionStatus?> GetExecutionStatusAsync(string deploymentScope,
        string jobName, Guid executionId, CancellationToken cancellationToken)
    {
        if (executionId == Guid.Empty) throw new ArgumentException("Execution ID is required.", nameof(executionId));
        // Reads the full history row by execution ID and returns null when it is absent. Unlike
        // GetExecutionAsync, it applies no projection and no identity checks.
        var entity = await ReadAsync(Partition(deploymentScope, jobName), Execution(executionId), cancellationToken);
        return entity is null ? null : new FeedExecutionStatus(entity.DeploymentScope, entity.JobName,
            entity.FeedId, entity.ExecutionId, entity.State, entity.Attempt, entity.CreatedAtUtc, entity.UpdatedAtUtc,
            entity.NextAttemptUtc);
    }
    private readonly TableClient _table;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// When set, TryAcquireAsync serves only the jobs this group lists; null accepts every job.
    /// </summary>
    private readonly FeedWorkerGroup? _workerGroup;

    /// <summary>Initializes the table execution store.</summary>
    public TableFeedExecutionStore(TableClient table, TimeProvider timeProvider, FeedWorkerGroup? workerGroup = null)
    { _table = table; _timeProvider = timeProvider; _workerGroup = workerGroup; }

    /// <inheritdoc />
    public async Task<FeedPublicationClaim?> TryPreparePublicationAsync(FeedExecutionMessage candidate,
        CancellationToken cancellationToken)
    {
        // The candidate is checked before any storage access: non-blank scope and job, a positive
        // feed ID and a non-empty execution ID.
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate.DeploymentScope);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate.JobName);
        if (candidate.FeedId <= 0 || candidate.ExecutionId == Guid.Empty)
        {
            throw new ArgumentException("Invalid execution identity.", nameof(candidate));
        }

        // Jobs partition by deployment/job, not by concrete feed.
        var partition = Partition(candidate.DeploymentScope, candidate.JobName);
        // One slot per feed. While the slot exists, no other execution of the same feed can be
        // published, until the current one finishes and its slot is deleted.
        var rowKey = Slot(candidate.FeedId);
        var existing = await ReadAsync(partition, rowKey, cancellationToken);
        var now = _timeProvider.GetUtcNow();
        var token = Guid.NewGuid();
        // No active work on this feed, so the slot and the execution history are inserted in one
        // transaction with the same token and lease. Both rows appear, or neither does.
        if (existing is null)
        {
            var slot = Create(candidate, partition, rowKey, token, now);
            var history = Create(candidate, partition, Execution(candidate.ExecutionId), token, now);
            try
            {
                await _table.SubmitTransactionAsync(new[]
                {
                    new TableTransactionAction(TableTransactionActionType.Add, slot),
                    new TableTransactionAction(TableTransactionActionType.Add, history)
                }, cancellationToken);
                // The token returned here is the one MarkPublishedAsync later checks on both rows.
                return new FeedPublicationClaim(candidate, token);
            }
            catch (RequestFailedException ex) when (ex.Status is 409 or 412)
            {
                return null;
            }
        }
        // Any state past Publishing means the feed has pending or running work, so no claim is
        // offered.
        if (existing.State != Publishing) return null;
        if (existing.PublicationLeaseUntilUtc is null)
        {
            // Every Publishing row has an owned five-minute lease. A torn or
            // hand-edited row must remain locked; recycling it immediately
            // would allow two workers to publish the same execution.
            throw new InvalidOperationException("Publishing record has no lease.");
        }
        // A live lease belongs to another publisher; only an expired lease may be taken over.
        if (existing.PublicationLeaseUntilUtc > now) return null;
        // The history must still be Publishing under the same token as the slot. Otherwise the
        // rows have moved on and the takeover is declined.
        var executionRow = await ReadAsync(partition, Execution(existing.ExecutionId), cancellationToken)
            ?? throw new InvalidOperationException("Execution history is missing.");
        if (executionRow.State != Publishing || executionRow.PublicationToken != existing.PublicationToken) return null;
        // The takeover republishes the stored request, which can be a different execution than the
        // candidate for the same feed. The identity check only guarantees the same deployment, job
        // and feed.
        var recovered = Deserialize(existing);
        if (recovered.DeploymentScope != candidate.DeploymentScope || recovered.JobName != candidate.JobName
            || recovered.FeedId != candidate.FeedId || recovered.ExecutionId != existing.ExecutionId)
        {
            throw new InvalidOperationException("Stored execution identity is inconsistent.");
        }
        // Rotating the token voids the previous publisher's claim: its MarkPublishedAsync will
        // find a different token and throw. Example: a lease that expired at 10:00, taken over at
        // 10:02, now runs to 10:07.
        executionRow.PublicationToken = existing.PublicationToken = token;
        executionRow.PublicationLeaseUntilUtc = existing.PublicationLeaseUntilUtc = now + PublicationLease;
        existing.UpdatedAtUtc = executionRow.UpdatedAtUtc = now;
        // Both replaces carry the ETags read above, so a concurrent takeover makes this
        // transaction fail and this caller gets null.
        try { await ReplaceBothAsync(existing, executionRow, cancellationToken); return new(recovered, token); }
        catch (RequestFailedException ex) when (ex.Status is 409 or 412) { return null; }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<FeedExecutionMessage> GetRecoverablePublicationsAsync(
        string deploymentScope, string jobName,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var partition = Partition(deploymentScope, jobName);
        // The time is read once. Rows whose lease expires after this moment are left for a later
        // scan.
        var now = _timeProvider.GetUtcNow();
        // Server-side filter for slot rows stuck in Publishing with a lease that has expired or
        // expires exactly now. Rows are yielded without claiming them, so a caller must still win
        // TryPreparePublicationAsync before it republishes.
        var filter = TableClient.CreateQueryFilter(
            $"PartitionKey eq {partition} and RowKey ge {"active-"} and RowKey lt {"active."} and State eq {Publishing} and PublicationLeaseUntilUtc le {now}");
        // Reads pages of up to 100 full rows, since the stored MessageJson is needed.
        await foreach (var row in _table.QueryAsync<FeedExecutionEntity>(filter, 100, null, cancellationToken))
        {
            var message = Deserialize(row);
            // A stored request that names a different deployment, job, feed or execution than its
            // row stops the scan with an exception rather than being skipped.
            if (message.DeploymentScope != deploymentScope || message.JobName != jobName
                || message.FeedId != row.FeedId || message.ExecutionId != row.ExecutionId)
            {
                throw new InvalidOperationException("Stored execution identity is inconsistent.");
            }
            yield return message;
        }
    }

    /// <inheritdoc />
    public async Task MarkPublishedAsync(FeedPublicationClaim claim, CancellationToken cancellationToken)
    {
        var message = claim.Message;
        var partition = Partition(message.DeploymentScope, message.JobName);
        var slot = await ReadAsync(partition, Slot(message.FeedId), cancellationToken);
        var execution = await ReadAsync(partition, Execution(message.ExecutionId), cancellationToken);
        // Publication is confirmed only while the claim still owns both rows: same execution, same
        // token, still Publishing, and a lease that has not yet expired.
        if (slot?.ExecutionId != message.ExecutionId || slot.PublicationToken != claim.PublicationToken ||
            slot.State != Publishing || slot.PublicationLeaseUntilUtc <= _timeProvider.GetUtcNow() ||
            execution?.PublicationToken != claim.PublicationToken || execution.State != Publishing)
        {
            throw new InvalidOperationException("Publication ownership was lost.");
        }
        // Pending with no token or lease is the state TryAcquireAsync picks up. The ETag-guarded
        // replace fails if either row changed since the reads, and that failure propagates to the
        // caller.
        slot.State = execution.State = Pending;
        slot.PublicationToken = execution.PublicationToken = null;
        slot.PublicationLeaseUntilUtc = execution.PublicationLeaseUntilUtc = null;
        slot.UpdatedAtUtc = execution.UpdatedAtUtc = _timeProvider.GetUtcNow();
        await ReplaceBothAsync(slot, execution, cancellationToken);
    }
    /// <summary>
    /// Full-entity point read that turns a missing row into null. The returned entity carries the
    /// ETag that later conditional writes rely on.
    /// </summary>
    private async Task<FeedExecutionEntity?> ReadAsync(string partition, string rowKey,
        CancellationToken cancellationToken)
    {
        var response = await _table.GetEntityIfExistsAsync<FeedExecutionEntity>(partition, rowKey, null,
            cancellationToken);
        return response.HasValue ? response.Value : null;
    }

    /// <summary>
    /// Replaces slot and history together, each conditioned on its own ETag. Both rows share a
    /// partition, which table transactions require, and a change to either one fails both.
    /// </summary>
    private Task ReplaceBothAsync(FeedExecutionEntity slot, FeedExecutionEntity execution,
        CancellationToken cancellationToken) => _table.SubmitTransactionAsync(new[]
    {
        new TableTransactionAction(TableTransactionActionType.UpdateReplace, slot, slot.ETag),
        new TableTransactionAction(TableTransactionActionType.UpdateReplace, execution, execution.ETag)
    }, cancellationToken);

    /// <summary>
    /// Builds a new Publishing row that embeds the serialized request. It is used for slot and
    /// history alike, so both start with the same token, lease and timestamps.
    /// </summary>
    private static FeedExecutionEntity Create(FeedExecutionMessage message, string partition,
        string rowKey, Guid token, DateTimeOffset now) => new()
    {
        PartitionKey = partition,
        RowKey = rowKey,
        DeploymentScope = message.DeploymentScope,
        JobName = message.JobName,
        FeedId = message.FeedId,
        ExecutionId = message.ExecutionId,
        MessageJson = JsonSerializer.Serialize(message, JsonOptions),
        State = Publishing,
        PublicationToken = token,
        PublicationLeaseUntilUtc = now + PublicationLease,
        CreatedAtUtc = now,
        UpdatedAtUtc = now
    };

    /// <summary>
    /// Reads the request stored in a row's MessageJson. A JSON null literal becomes an exception.
    /// </summary>
    private static FeedExecutionMessage Deserialize(FeedExecutionEntity entity) =>
        JsonSerializer.Deserialize<FeedExecutionMessage>(entity.MessageJson, JsonOptions)
            ?? throw new InvalidOperationException("Stored execution request is missing.");

    /// <summary>
    /// Hashes the JSON array of scope and job, so the boundary between them stays unambiguous:
    /// 'a-b' with 'c' and 'a' with 'b-c' serialize differently. The result is 64 uppercase hex
    /// characters, and any input characters fit a key. Every row of a deployment/job shares it,
    /// which keeps each multi-row transaction within one partition.
    /// </summary>
    private static string Partition(string deploymentScope, string jobName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deploymentScope);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobName);
        var json = JsonSerializer.Serialize(new[] { deploymentScope, jobName });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
    /// <summary>
    /// Ten-digit zero padding keeps ordinal key order equal to numeric order for non-negative feed
    /// IDs. For example, 42 becomes active-0000000042.
    /// </summary>
    private static string Slot(int feedId) => $"active-{feedId:D10}";
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, the same shape IsPoisonId accepts after
    /// 'execution-'.
    /// </summary>
    private static string Execution(Guid executionId) => $"execution-{executionId:N}";

    /// <summary>Lists poison records in a deployment/job, including raw unreadable report state.</summary>
    public async IAsyncEnumerable<FeedPoisonReview> ListPoisonAsync(string scope, string jobName,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Scans every poison row of the partition by key prefix, in pages of 100. No replay state
        // or newer execution is looked up, so those fields stay null in each review.
        var filter = TableClient.CreateQueryFilter(
            $"PartitionKey eq {Partition(scope, jobName)} and RowKey ge {"poison-"} and RowKey lt {"poison."}");
        await foreach (var row in _table.QueryAsync<FeedPoisonEntity>(filter, 100,
            cancellationToken: cancellationToken))
        {
            yield return ReviewSnapshot(row, null, null);
        }
    }

    /// <summary>Performs a strict, no-side-effect inspection for one exact poison.</summary>
    public async Task<FeedPoisonReview> InspectPoisonAsync(string scope, string jobName,
        string poisonId, CancellationToken cancellationToken)
    {
        // Reads only: the poison row, the replay execution it links to if any, and completed
        // executions for the same feed.
        var row = await ReadPoisonAsync(scope, jobName, poisonId, cancellationToken);
        var message = PoisonSnapshot(row).Message;
        // The replay state shows how far a prepared replay has progressed. A linked ID whose
        // history row is gone yields null.
        var replay = row.ReplayExecutionId is { } id
            ? await ReadAsync(row.PartitionKey, Execution(id), cancellationToken)
            : null;
        FeedExecutionEntity? newer = null;
        // Raw poisons have no readable message, so there is no feed to compare against.
        if (message is not null)
        {
            // Looks for a Completed execution of the same feed, other than the poisoned one, that
            // was updated after the poison was recorded, and keeps the latest. Example: poison at
            // 09:00 and completions at 08:50, 09:10 and 09:30 give the 09:30 execution.
            var filter = TableClient.CreateQueryFilter(
                $"PartitionKey eq {row.PartitionKey} and RowKey ge {"execution-"} and RowKey lt {"execution."} and FeedId eq {message.FeedId} and State eq {"Completed"}");
            await foreach (var candidate in _table.QueryAsync<FeedExecutionEntity>(filter, 100,
                cancellationToken: cancellationToken))
            {
                if (candidate.UpdatedAtUtc > row.CreatedAtUtc && candidate.ExecutionId != message.ExecutionId &&
                    (newer is null || candidate.UpdatedAtUtc > newer.UpdatedAtUtc))
                {
                    newer = candidate;
                }
            }
        }
        return ReviewSnapshot(row, replay?.State, newer?.ExecutionId);
    }

    /// <summary>Closes a confirmed poison without publishing after an operator fixes the cause.</summary>
    public async Task ClosePoisonAsync(string scope, string jobName, string poisonId,
        string reviewer, string note, CancellationToken cancellationToken)
    {
        var row = await ReadPoisonAsync(scope, jobName, poisonId, cancellationToken);
        // Closing needs a confirmed transfer. Repeating a close does nothing, while a poison
        // already marked for replay cannot be closed.
        RequireConfirmed(row);
        if (row.ReviewState == "Closed") return;
        if (!string.IsNullOrEmpty(row.ReviewState))
            throw new InvalidOperationException("This poison already has a replay decision; inspect its linked execution.");
        Review(row, "Closed", reviewer, note);
        // The replace is conditioned on the ETag, so a concurrent review decision makes this
        // update fail instead of being overwritten.
        await _table.UpdateEntityAsync(row, row.ETag, TableUpdateMode.Replace, cancellationToken);
    }

    /// <summary>Atomically reserves one immutable replay execution and the slot that controls the new claim.</summary>
    public async Task<FeedReplayPreparation> PrepareReplayAsync(string scope, string jobName,
        string poisonId, string reviewer, string note, CancellationToken cancellationToken)
    {
        // Checks run in this order: confirmed transfer, not closed, existing replay decision
        // (resumed), blank review state, readable current-schema request, original execution
        // Poisoned, feed idle. Rows are written only after all of them pass.
        var poison = await ReadPoisonAsync(scope, jobName, poisonId, cancellationToken);
        RequireConfirmed(poison);
        if (poison.ReviewState == "Closed") throw new InvalidOperationException("This poison was closed without replay.");
        // A replay already recorded is resumed rather than duplicated, so a reviewer retrying
        // after a lost response gets the same execution ID back.
        if (poison.ReplayExecutionId is { } existing)
        {
            if (poison.ReviewState != "Replay") throw new InvalidOperationException("Replay decision is inconsistent.");
            return await RecoverReplayAsync(poison, existing, cancellationToken);
        }
        if (!string.IsNullOrEmpty(poison.ReviewState)) throw new InvalidOperationException("Unknown poison review state.");
        // Do not replay an unreadable/untracked raw queue report as if it were
        // proof of a job-level occurrence.
        var original = PoisonSnapshot(poison).Message ??
            throw new InvalidOperationException("An unreadable/untracked request cannot be replayed. Fix the cause and use the normal publisher.");
        // The request must use the current schema version and match the deployment, job and
        // identity it is filed under.
        if (original.SchemaVersion != FeedExecutionMessage.CurrentSchemaVersion ||
            original.DeploymentScope != scope || original.JobName != jobName ||
            original.FeedId <= 0 || original.ExecutionId == Guid.Empty)
        {
            throw new InvalidOperationException("The stored request is unsupported or has an inconsistent identity.");
        }
        // The original history must be Poisoned and must hold a request equal to the poison copy.
        // This ties the replay to a settled failure.
        var related = await ReadAsync(poison.PartitionKey, Execution(original.ExecutionId), cancellationToken);
        if (related?.State != "Poisoned" || Deserialize(related) != original)
        {
            throw new InvalidOperationException("The original execution has not reached a consistent Poisoned state.");
        }
        // Any slot row means the feed has active work that the replay would collide with, so the
        // caller is told to try later.
        if (await ReadAsync(poison.PartitionKey, Slot(original.FeedId), cancellationToken) is not null)
        {
            return new FeedReplayPreparation(null, null, "Busy: this feed already has active work; inspect again later.");
        }
        var now = _timeProvider.GetUtcNow();
        // Trace context is copied only from a current activity in W3C format, whose Id and
        // trace-state strings fill the message's traceparent and tracestate fields.
        var activity = System.Diagnostics.Activity.Current;
        var activeActivity = activity?.IdFormat == System.Diagnostics.ActivityIdFormat.W3C ? activity : null;
        // The child keeps the original payload but gets a fresh execution ID, a link to its parent
        // and current schedule times, so its history row never collides with the parent's.
        var request = original with
        {
            ExecutionId = Guid.NewGuid(),
            ParentExecutionId = original.ExecutionId,
            ScheduledAtUtc = now,
            EnqueuedAtUtc = now,
            TraceParent = activeActivity?.Id,
            TraceState = activeActivity?.TraceStateString
        };
        var publicationToken = Guid.NewGuid(); // One lease owns both immutable rows.
        var slot = Create(request, poison.PartitionKey, Slot(request.FeedId), publicationToken, now);
        var execution = Create(request, poison.PartitionKey, Execution(request.ExecutionId), publicationToken, now);
        // The review fields and replay link are set on the poison entity in memory only. They
        // persist only if the transaction below succeeds.
        Review(poison, "Replay", reviewer, note);
        poison.ReplayExecutionId = request.ExecutionId;
        try
        {
            // One atomic transaction records the replay decision and installs
            // both publication rows, or none of them.
            await _table.SubmitTransactionAsync([
                new TableTransactionAction(TableTransactionActionType.UpdateReplace, poison, poison.ETag),
                new TableTransactionAction(TableTransactionActionType.Add, slot),
                new TableTransactionAction(TableTransactionActionType.Add, execution)], cancellationToken);
            return new(request.ExecutionId, new FeedPublicationClaim(request, publicationToken), "Prepared");
        }
        catch (RequestFailedException ex) when (ex.Status is 409 or 412)
        {
            // A conflict on any of the three actions (poison ETag changed, or slot or history key
            // already present) leaves nothing written.
            return new(null, null, "Busy: another reviewer, notification or publisher changed the records; inspect again.");
        }
    }

    /// <summary>Restores one durable creation-transaction claim if this reviewer lost its response.</summary>
    private async Task<FeedReplayPreparation> RecoverReplayAsync(FeedPoisonEntity poison, Guid id,
        CancellationToken cancellationToken)
    {
        // The linked history is the durable evidence of the earlier transaction. Its stored
        // request must be a child of the poisoned original, for the same deployment, job and feed.
        var history = await ReadAsync(poison.PartitionKey, Execution(id), cancellationToken) ??
            throw new InvalidOperationException("Linked replay history is missing.");
        var request = Deserialize(history);
        var original = PoisonSnapshot(poison).Message;
        if (original is null || request.ExecutionId != id || request.ParentExecutionId != original.ExecutionId
            || request.DeploymentScope != original.DeploymentScope || request.JobName != original.JobName
            || request.FeedId != original.FeedId)
        {
            throw new InvalidOperationException("Linked replay identity is inconsistent.");
        }
        // Once past Publishing, the replay is in the normal pipeline; its state is reported and no
        // claim is issued.
        if (history.State != Publishing)
            return new(id, null, history.State);
        // The slot must still be owned by this replay, under the same publication token as its
        // history.
        var slot = await ReadAsync(poison.PartitionKey, Slot(history.FeedId), cancellationToken);
        if (slot is null || slot.ExecutionId != id || slot.State != Publishing ||
            slot.PublicationToken != history.PublicationToken)
        {
            return new(id, null, "Busy: replay state changed; inspect again.");
        }
        var now = _timeProvider.GetUtcNow();
        if (slot.PublicationLeaseUntilUtc is null)
            throw new InvalidOperationException("Replay publication lease is missing.");
        // While the lease is live, the first reviewer's claim may still be publishing, so recovery
        // waits. After expiry a new token is issued, just as in TryPreparePublicationAsync.
        if (slot.PublicationLeaseUntilUtc > now)
            return new(id, null, "Publishing: wait for the five-minute publication lease before recovering.");
        var token = Guid.NewGuid();
        slot.PublicationToken = history.PublicationToken = token;
        slot.PublicationLeaseUntilUtc = history.PublicationLeaseUntilUtc = now + PublicationLease;
        slot.UpdatedAtUtc = history.UpdatedAtUtc = now;
        try
        {
            await ReplaceBothAsync(slot, history, cancellationToken);
            return new(id, new FeedPublicationClaim(request, token), "Recovered");
        }
        catch (RequestFailedException ex) when (ex.Status is 409 or 412)
        {
            return new(id, null, "Busy: replay was claimed elsewhere; inspect again.");
        }
    }

    private async Task<FeedPoisonEntity> ReadPoisonAsync(string scope, string jobName,
        string poisonId, CancellationToken cancellationToken)
    {
        // The ID shape is checked before reading, so execution or queue identifiers are rejected
        // with guidance. A missing row throws instead of returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(poisonId);
        if (!IsPoisonId(poisonId))
        {
            throw new ArgumentException("Use the PoisonId from the poison list, not an execution or queue message ID.",
                nameof(poisonId));
        }
        var response = await _table.GetEntityIfExistsAsync<FeedPoisonEntity>(Partition(scope, jobName),
            "poison-" + poisonId, null, cancellationToken)
            .ConfigureAwait(false);
        return response.HasValue ? response.Value! :
            throw new InvalidOperationException("Poison item was not found in this deployment/job.");
    }

    /// <summary>
    /// Accepts the two forms PreparePoisonAsync produces: 'execution-' (10 characters) plus 32 hex
    /// digits, or 'raw-' plus 64 hex digits for a total length of 68.
    /// </summary>
    internal static bool IsPoisonId(string? poisonId) => poisonId is not null &&
        (poisonId.StartsWith("execution-", StringComparison.Ordinal) &&
            Guid.TryParseExact(poisonId[10..], "N", out _) ||
        poisonId.StartsWith("raw-", StringComparison.Ordinal) && poisonId.Length == 68 &&
            poisonId[4..].All(Uri.IsHexDigit));

    private static void RequireConfirmed(FeedPoisonEntity row)
    {
        // Sent is set by ConfirmPoisonAsync once the copy is transferred; review actions are
        // refused until then.
        if (!row.Sent) throw new InvalidOperationException(
            "Poison transfer is not confirmed yet; let the worker recover it before review.");
    }

    /// <summary>
    /// Changes the entity in memory only; the caller's write persists it.
    /// </summary>
    private void Review(FeedPoisonEntity row, string state, string reviewer, string note)
    {
        row.ReviewState = state;
        row.ReviewedBy = reviewer;
        row.ReviewNote = note;
        row.ReviewedAtUtc = _timeProvider.GetUtcNow();
    }

    /// <summary>
    /// A blank review state is shown as Open. The message is parsed again from MessageJson for each
    /// snapshot.
    /// </summary>
    private static FeedPoisonReview ReviewSnapshot(FeedPoisonEntity row, string? replayState,
        Guid? newer) => new(row.PoisonId, PoisonSnapshot(row).Message, row.Attempt, row.Reason,
            row.CreatedAtUtc, row.Sent, row.Notified, string.IsNullOrEmpty(row.ReviewState) ? "Open" : row.ReviewState,
            row.ReviewedBy, row.ReviewNote, row.ReviewedAtUtc, row.ReplayExecutionId, replayState, newer);

    /// <summary>
    /// States in which a slot no longer accepts acquisition; TryAcquireAsync reports them as
    /// already claimed or superseded.
    /// </summary>
    private static bool Terminal(string state) => state is "Completed" or "Poisoned" or "Parked";

    /// <summary>
    /// Caps stored error text at 2,048 characters. A 5,000-character reason keeps its first 2,048.
    /// </summary>
    private static string ErrorText(string reason) => reason.Length <= 2048 ? reason : reason[..2048];

    /// <inheritdoc />
    public async Task<FeedProcessingDecision> TryAcquireAsync(FeedExecutionMessage message,
        TimeSpan leaseDuration, CancellationToken cancellationToken)
    {
        // A worker group that does not serve this job skips the message without reading storage.
        if (_workerGroup is not null && !_workerGroup.Jobs.Any(x => x.Job.JobName == message.JobName))
        {
            return new(FeedExecutionDisposition.OfflineSkipped, 0, null, null);
        }
        // Three serves two roles here: the number of passes allowed after conflicts, and the
        // highest attempt number an execution may reach.
        const int MaximumAttempts = 3;
        var partition = Partition(message.DeploymentScope, message.JobName);
        var rowKey = Slot(message.FeedId);
        var execution = Execution(message.ExecutionId);
        var lockRowKey = ProcessingLock;

        // Each pass re-reads slot, history and gate, classifies them, and then either returns or
        // tries one conditional transaction. A conflict starts the next pass.
        for (var attemptGuard = 0; attemptGuard < MaximumAttempts; attemptGuard++)
        {
            var slot = await ReadAsync(partition, rowKey, cancellationToken);
            var history = await ReadAsync(partition, execution, cancellationToken);
            var currentLock = await ReadAsync(partition, lockRowKey, cancellationToken);
            var now = _timeProvider.GetUtcNow();
            var token = Guid.NewGuid();

            // With no slot, the execution is still being published, already finished (its slot
            // deleted), or unknown.
            if (slot is null)
            {
                if (history?.State == Publishing) return new(FeedExecutionDisposition.Busy, 0,
                    currentLock?.ExecutionId, currentLock?.ProcessingLeaseUntilUtc);
                if (history is not null) return new(FeedExecutionDisposition.AlreadyClaimed, history.Attempt, null, null);
                return new(FeedExecutionDisposition.NotPublished, 0, null, null);
            }
            // A terminal slot reports AlreadyClaimed for its own execution and Superseded for any
            // other.
            if (Terminal(slot.State))
            {
                if (history is not null) return new(slot.ExecutionId == message.ExecutionId
                    ? FeedExecutionDisposition.AlreadyClaimed : FeedExecutionDisposition.Superseded, history.Attempt, null, null);
                return new(FeedExecutionDisposition.Superseded, 0, null, null);
            }

            // When no history row exists, an in-memory Publishing entity with a default ETag is
            // built from the message.
            history ??= Create(message, partition, execution, token, now);
            if (slot.ExecutionId != message.ExecutionId)
            {
                // Slot identity is authoritative. An unreadable/malformed
                // envelope can name the wrong execution while the storage slot
                // still belongs to a parent or replayed occurrence. Serve the
                // current slot so its own immutable message is readable; it is
                // acquired below like its own message would be.
                if (slot.State == Publishing && slot.PublicationLeaseUntilUtc > now)
                    return new(FeedExecutionDisposition.NotPublished, 0, null, null);
                // The message and execution key switch to the slot's own, so the rest of this pass
                // and any later pass work on the slot's execution.
                history = await ReadAsync(partition, Execution(slot.ExecutionId), cancellationToken)
                    ?? throw new InvalidOperationException("Current execution history is missing.");
                var current = Deserialize(history);
                if (current.DeploymentScope != message.DeploymentScope || current.JobName != message.JobName
                    || current.FeedId != message.FeedId || current.ExecutionId != history.ExecutionId)
                {
                    throw new InvalidOperationException("Current execution identity is inconsistent.");
                }
                message = current;
                execution = Execution(current.ExecutionId);
            }
            // Completed history means the work is done, so a redelivery is reported as
            // AlreadyClaimed.
            if (history.State == "Completed")
            {
                return new(FeedExecutionDisposition.AlreadyClaimed, history.Attempt, null, null);
            }
            // Quarantining and Parking are transitions in progress under another worker, reported
            // as Busy.
            if (history.State == "Quarantining" || history.State == "Parking")
            {
                return new(FeedExecutionDisposition.Busy, 0, history.ExecutionId, history.ProcessingLeaseUntilUtc);
            }
            if (history.State == "Poisoned" || history.State == "Parked")
            {
                // Without a processing lease, the pass is abandoned and the rows are re-read. If
                // this holds through every pass, the method ends with Busy.
                if (history.ProcessingLeaseUntilUtc is not { } leaseExpiry) continue;
                if (leaseExpiry > now)
                {
                    return new(FeedExecutionDisposition.Busy, 0, history.ExecutionId, leaseExpiry);
                }
                // An expired lease on a Poisoned or Parked row resets both rows to Publishing with
                // the previous attempt count. The code below then acquires it as the next attempt.
                history.State = Publishing;
                slot.State = Publishing;
                history.LastError = null;
                slot.Attempt = history.Attempt;
            }
            else if (history.State == Publishing)
            {
                // A history still in Publishing has not been confirmed as published, so processing
                // must not start.
                return new(FeedExecutionDisposition.NotPublished, 0, null, null);
            }

            // For Running history, a missing or live lease means another worker holds it. An
            // expired lease may be reacquired only below the attempt limit and once any retry time
            // has passed.
            if (history.State == "Running")
            {
                if (history.ProcessingLeaseUntilUtc is not { } leaseExpiry || leaseExpiry > now)
                {
                    return new(FeedExecutionDisposition.Busy, 0, history.ExecutionId, history.ProcessingLeaseUntilUtc);
                }
                if (history.Attempt >= MaximumAttempts)
                {
                    return new(FeedExecutionDisposition.Superseded, history.Attempt, null, null);
                }
                if (history.NextAttemptUtc is { } due && due > now)
                {
                    return new(FeedExecutionDisposition.NotDue, history.Attempt, null, null);
                }
            }
            else if (history.NextAttemptUtc is { } due && due > now)
            {
                return new(FeedExecutionDisposition.NotDue, history.Attempt, null, null);
            }

            // A live gate belongs to another execution of this deployment and job, so this one waits.
            if (currentLock?.ProcessingLeaseUntilUtc is { } gateLease && gateLease > now)
            {
                return new(FeedExecutionDisposition.Busy, 0, currentLock.ExecutionId, gateLease);
            }

            // Queue metadata is diagnostic only; durable monotonic progress is
            // the sole source of delivery count.  A successful acquisition of
            // a due retry is the new worker-owned evidence of one attempt.
            var acquiredAttempt = history.State == "Running" ? history.Attempt : history.Attempt + 1;
            // Reaching attempt 4 would exceed the limit, so the execution is superseded rather
            // than run.
            if (acquiredAttempt > MaximumAttempts)
            {
                return new(FeedExecutionDisposition.Superseded, history.Attempt, null, null);
            }
            // The same token and lease go onto history, slot and gate, and ClaimedRowsAsync later
            // checks them on every row.
            history.State = "Running";
            slot.State = "Running";
            history.Attempt = slot.Attempt = acquiredAttempt;
            history.ProcessingToken = token;
            var leaseUntil = now + leaseDuration;
            history.ProcessingLeaseUntilUtc = leaseUntil;
            slot.ProcessingToken = token;
            slot.ProcessingLeaseUntilUtc = leaseUntil;
            history.UpdatedAtUtc = now;
            slot.UpdatedAtUtc = now;
            history.NextAttemptUtc = null;
            slot.NextAttemptUtc = null;

            // The gate names the acquiring execution. With one gate key per partition, holding it
            // gives this execution the job-wide processing turn.
            var gate = new FeedExecutionEntity
            {
                PartitionKey = partition,
                RowKey = lockRowKey,
                DeploymentScope = message.DeploymentScope,
                JobName = message.JobName,
                FeedId = message.FeedId,
                ExecutionId = message.ExecutionId,
                State = "Running",
                Attempt = acquiredAttempt,
                ProcessingToken = token,
                ProcessingLeaseUntilUtc = leaseUntil,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
            try
            {
                // A default ETag means the history entity was never read from storage, so it is
                // inserted; otherwise it is replaced conditionally. The gate is added when none
                // existed, which fails with 409 if another worker created it meanwhile. Otherwise
                // it is replaced under the ETag of the expired gate read above.
                IEnumerable<TableTransactionAction> transaction = history.ETag == default
                    ? new[]
                    {
                        new TableTransactionAction(TableTransactionActionType.Add, history),
                        new TableTransactionAction(TableTransactionActionType.UpdateReplace, slot, slot.ETag),
                        new TableTransactionAction(TableTransactionActionType.Add, gate)
                    }
                    : new[]
                    {
                        new TableTransactionAction(TableTransactionActionType.UpdateReplace, history, history.ETag),
                        new TableTransactionAction(TableTransactionActionType.UpdateReplace, slot, slot.ETag),
                        currentLock is null
                            ? new TableTransactionAction(TableTransactionActionType.Add, gate)
                            : new TableTransactionAction(TableTransactionActionType.UpdateReplace, gate, currentLock.ETag)
                    };
                await _table.SubmitTransactionAsync(transaction, cancellationToken);
                // The claim marks any attempt after the first as a retry.
                return new(FeedExecutionDisposition.Process, acquiredAttempt, null, null,
                    new FeedProcessingClaim(message, token, acquiredAttempt, acquiredAttempt > 1));
            }
            catch (RequestFailedException ex) when (ex.Status is 409 or 412)
            {
                // Another holder changed one or more rows.  Re-read and
                // classify from current facts rather than assuming failure.
            }
        }
        // After three conflicting passes, the caller is told Busy and given the execution that
        // holds the gate now.
        var latestLock = await ReadAsync(partition, lockRowKey, cancellationToken);
        return new(FeedExecutionDisposition.Busy, 0,
            latestLock?.ExecutionId, latestLock?.ProcessingLeaseUntilUtc);
    }

    /// <inheritdoc />
    public async Task<bool> RenewAsync(FeedProcessingClaim claim, TimeSpan leaseDuration,
        CancellationToken cancellationToken)
    {
        try
        {
            // Extends the lease on slot, history and gate to now plus the duration, in one
            // conditional transaction. Lost ownership or a concurrent change returns false instead
            // of throwing.
            var (slot, history, gate) = await ClaimedRowsAsync(claim, cancellationToken);
            var now = _timeProvider.GetUtcNow();
            foreach (var row in new[] { slot, history, gate })
            {
                row.ProcessingLeaseUntilUtc = now + leaseDuration;
                row.UpdatedAtUtc = now;
            }
            await _table.SubmitTransactionAsync(new[]
            {
                new TableTransactionAction(TableTransactionActionType.UpdateReplace, slot, slot.ETag),
                new TableTransactionAction(TableTransactionActionType.UpdateReplace, history, history.ETag),
                new TableTransactionAction(TableTransactionActionType.UpdateReplace, gate, gate.ETag)
            }, cancellationToken);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (RequestFailedException ex) when (ex.Status is 409 or 412)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task CompleteAsync(FeedProcessingClaim claim, CancellationToken cancellationToken)
    {
        // The history row stays as the Completed record. FinishAsync deletes slot and gate,
        // freeing the feed for a new publication and the job for another execution.
        var (slot, history, gate) = await ClaimedRowsAsync(claim, cancellationToken);
        history.State = "Completed";
        ClearProcessing(history);
        await FinishAsync(slot, history, gate, Array.Empty<TableTransactionAction>(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TimeSpan?> RecordFailureAsync(FeedProcessingClaim claim, string reason,
        FeedWorkerOptions options, CancellationToken cancellationToken)
    {
        var (slot, history, gate) = await ClaimedRowsAsync(claim, cancellationToken);
        // Attempt 1 gets FirstRetryDelay and attempt 2 gets SecondRetryDelay. Attempt 3 or later
        // gets no delay, which moves the rows to Quarantining instead of Retrying.
        var delay = claim.Attempt < 3
            ? (TimeSpan?)(claim.Attempt == 1 ? options.FirstRetryDelay : options.SecondRetryDelay)
            : null;
        // Slot and history stay and carry the truncated error and the next due time. Only the gate
        // is deleted, so other executions of the job can run during the wait. Example: attempt 1
        // failing at 10:00 with a one-minute first delay is due at 10:01.
        foreach (var row in new[] { history, slot })
        {
            row.State = delay is null ? "Quarantining" : "Retrying";
            row.LastError = ErrorText(reason);
            ClearProcessing(row);
            row.NextAttemptUtc = delay is null ? null : _timeProvider.GetUtcNow() + delay;
        }
        await _table.SubmitTransactionAsync(new[]
        {
            new TableTransactionAction(TableTransactionActionType.UpdateReplace, slot, slot.ETag),
            new TableTransactionAction(TableTransactionActionType.UpdateReplace, history, history.ETag),
            new TableTransactionAction(TableTransactionActionType.Delete, gate, gate.ETag)
        }, cancellationToken);
        // The returned delay is null when the execution goes to quarantine.
        return delay;
    }

    /// <summary>Creates a durable reservation before a poison copy is transferred.</summary>
    public async Task<FeedPoisonRecord> PreparePoisonAsync(string scope, string jobName,
        FeedQueueDelivery delivery, FeedProcessingClaim? claim, string reason,
        CancellationToken cancellationToken)
    {
        var partition = Partition(scope, jobName);
        // Poison IDs are deterministic: a raw delivery hashes its queue message ID and a claimed
        // one uses its execution ID, so a repeated call finds the same row.
        var poisonId = claim is null
            ? "raw-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(delivery.MessageId)))
            : "execution-" + claim.Message.ExecutionId.ToString("N");
        var rowKey = "poison-" + poisonId;
        var existing = await _table.GetEntityIfExistsAsync<FeedPoisonEntity>(
            partition, rowKey, null, cancellationToken);
        // An existing reservation is returned unchanged, so repeated calls add nothing.
        if (existing.HasValue) return PoisonSnapshot(existing.Value!);
        if (claim is not null)
        {
            // With a claim, processing ownership must still be valid before a reservation is made;
            // a lost claim throws here.
            await ClaimedRowsAsync(claim, cancellationToken);
        }
        // Raw deliveries store an empty MessageJson, which PoisonSnapshot turns into a null
        // message.
        FeedPoisonEntity entity = new()
        {
            PartitionKey = partition,
            RowKey = rowKey,
            PoisonId = poisonId,
            MessageJson = claim is null ? "" : JsonSerializer.Serialize(claim.Message, JsonOptions),
            OriginalBody = Encoding.UTF8.GetBytes(delivery.Body),
            Reason = ErrorText(reason),
            Attempt = claim?.Attempt ?? 0,
            CreatedAtUtc = _timeProvider.GetUtcNow()
        };
        // The stored body is capped at 65,536 bytes after UTF-8 encoding, the binary property
        // limit named in the message.
        if (entity.OriginalBody.Length > 65_536)
            throw new InvalidOperationException("Queue payload exceeds Azure Table binary property capacity.");
        // A 409 means a concurrent call inserted the same ID first; that row is read back and
        // returned.
        try { await _table.AddEntityAsync(entity, cancellationToken); }
        catch (RequestFailedException ex) when (ex.Status == 409)
        {
            entity = (await _table.GetEntityAsync<FeedPoisonEntity>(partition, rowKey, null, cancellationToken)).Value;
        }
        return PoisonSnapshot(entity);
    }

    /// <summary>Marks a copied delivery confirmed and quarantines its execution.</summary>
    public async Task ConfirmPoisonAsync(FeedPoisonRecord poison,
        FeedProcessingClaim? claim, CancellationToken cancellationToken)
    {
        // Reads the current poison row for its ETag and marks the transfer as sent.
        var response = await _table.GetEntityAsync<FeedPoisonEntity>(poison.PartitionKey,
            poison.RowKey, null, cancellationToken);
        var entity = response.Value;
        entity.Sent = true;
        // Without a claim only the poison row is written, and only when the record passed in was
        // not already sent.
        if (claim is null)
        {
            if (!poison.Sent) await _table.UpdateEntityAsync(entity, entity.ETag, TableUpdateMode.Replace, cancellationToken);
            return;
        }
        // With a claim, the history becomes Poisoned with the recorded reason and slot and gate
        // are deleted. The poison update joins the same transaction, so the sent flag and the
        // quarantine are stored together.
        var (slot, history, gate) = await ClaimedRowsAsync(claim, cancellationToken);
        history.State = "Poisoned";
        history.LastError = entity.Reason;
        ClearProcessing(history);
        await FinishAsync(slot, history, gate,
            new[] { new TableTransactionAction(TableTransactionActionType.UpdateReplace, entity, entity.ETag) }, cancellationToken);
    }

    /// <summary>Persists notification progress independently from transfer progress.</summary>
    public async Task MarkPoisonNotifiedAsync(FeedPoisonRecord poison,
        CancellationToken cancellationToken)
    {
        var response = await _table.GetEntityAsync<FeedPoisonEntity>(poison.PartitionKey,
            poison.RowKey, null, cancellationToken);
        var entity = response.Value;
        // Notification may only follow a confirmed transfer.
        if (!entity.Sent) throw new InvalidOperationException("Poison transfer has not been confirmed.");
        entity.Notified = true;
        var actions = new List<TableTransactionAction>
        {
            new(TableTransactionActionType.UpdateReplace, entity, entity.ETag)
        };
        // For tracked poisons, the history's NotificationSent flag is set in the same transaction
        // as the poison row; both rows sit in one partition.
        if (poison.Message is not null)
        {
            var history = await ReadAsync(poison.PartitionKey, Execution(poison.Message.ExecutionId), cancellationToken)
                ?? throw new InvalidOperationException("Poison execution history is missing.");
            history.NotificationSent = true;
            actions.Add(new TableTransactionAction(TableTransactionActionType.UpdateReplace,
                history, history.ETag));
        }
        await _table.SubmitTransactionAsync(actions, cancellationToken);
    }
    private async Task<(FeedExecutionEntity Slot, FeedExecutionEntity History, FeedExecutionEntity Gate)>
        ClaimedRowsAsync(FeedProcessingClaim claim, CancellationToken cancellationToken)
    {
        // Reads slot, history and gate for a claim. Each must exist, name the claim's execution,
        // carry its processing token and hold a lease later than now. The returned entities carry
        // ETags for the caller's conditional writes.
        var message = claim.Message;
        var partition = Partition(message.DeploymentScope, message.JobName);
        var active = await ReadAsync(partition, Slot(message.FeedId), cancellationToken);
        var history = await ReadAsync(partition, Execution(message.ExecutionId), cancellationToken);
        var gate = await ReadAsync(partition, claim.LockRowKey, cancellationToken);
        var now = _timeProvider.GetUtcNow();
        if (new[] { active, history, gate }.Any(row => row is null || row.ExecutionId != message.ExecutionId
            || row.ProcessingToken != claim.ProcessingToken
            || row.ProcessingLeaseUntilUtc is not { } lease || lease <= now))
        {
            throw new InvalidOperationException("Processing ownership was lost or expired.");
        }
        return (active!, history!, gate!);
    }

    /// <summary>
    /// Drops the token and lease so the row no longer counts as held by a worker, and stamps the
    /// update time.
    /// </summary>
    private void ClearProcessing(FeedExecutionEntity row)
    {
        row.ProcessingToken = null;
        row.ProcessingLeaseUntilUtc = null;
        row.UpdatedAtUtc = _timeProvider.GetUtcNow();
    }

    /// <summary>
    /// Ends a processing claim: history is replaced with its final state, and slot and gate are
    /// deleted, all conditional on their ETags. Any extra actions run in the same atomic
    /// transaction.
    /// </summary>
    private Task FinishAsync(FeedExecutionEntity active, FeedExecutionEntity history,
        FeedExecutionEntity gate, IEnumerable<TableTransactionAction> extra, CancellationToken cancellationToken)
    {
        var actions = new List<TableTransactionAction>
        {
            new TableTransactionAction(TableTransactionActionType.UpdateReplace, history, history.ETag),
            new TableTransactionAction(TableTransactionActionType.Delete, active, active.ETag),
            new TableTransactionAction(TableTransactionActionType.Delete, gate, gate.ETag),
        };
        actions.AddRange(extra);
        return _table.SubmitTransactionAsync(actions, cancellationToken);
    }

    /// <summary>
    /// Converts a poison row to a record and parses MessageJson when it is present. An empty
    /// MessageJson gives a null message.
    /// </summary>
    private static FeedPoisonRecord PoisonSnapshot(FeedPoisonEntity row) => new(row.PoisonId, row.PartitionKey,
        row.RowKey, string.IsNullOrEmpty(row.MessageJson) ? null
            : JsonSerializer.Deserialize<FeedExecutionMessage>(row.MessageJson, JsonOptions), row.Attempt,
        row.Reason, row.Sent, row.Notified);
}
