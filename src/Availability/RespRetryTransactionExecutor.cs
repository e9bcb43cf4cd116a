using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using StackExchange.Redis.Protocol;

namespace StackExchange.Redis.Availability;

/// <summary>
/// The transaction of a multiplexer that has a retry policy: the sub-command calls are recorded rather than
/// dispatched, and the whole transaction - its watched conditions included - is issued as one attempt, replayed into
/// a fresh <see cref="RespTransactionExecutor"/> on each retry.
/// </summary>
/// <remarks>
/// The result proxies handed out for the queued commands only complete once the winning attempt does, so a handle
/// whose command is superseded by a retry is never the one that completes.
/// </remarks>
internal sealed class RespRetryTransactionExecutor : RespExecutorBase, ITransactionExecutor
{
    // The flags the caller passes that each attempt sets for itself.
    private const CommandFlags AttemptFlagsMask = (CommandFlags)0x3E000;

    /// <summary>
    /// Each attempt is a fresh RespTransactionExecutor over this inner executor; recording itself
    /// never dispatches through it.
    /// </summary>
    private readonly RespExecutorBase _inner;
    private readonly RespContext _context;
    private readonly RetryController _controller;
    /// <summary>
    /// Taken once at construction; ExecuteCoreAsync calls it only when the controller tracks
    /// failover.
    /// </summary>
    private readonly Func<CancellationToken> _failoverSource;
    private readonly object _sync = new();

    // Guarded by _sync until execution.
    private List<IRecorded>? _recorded;
    /// <summary>
    /// Null until the first AddCondition; a null list limits the transaction to one watch attempt.
    /// </summary>
    private List<RecordedCondition>? _conditions;
    /// <summary>
    /// Becomes 1 in ExecuteAsync under the lock; after that, recording and adding conditions throw.
    /// </summary>
    private int _executed;

    // Set after each attempt; exposed through WasWatchConflict.
    private volatile bool _watchConflict;

    /// <summary>
    /// The failover source is read from inner once here, not per attempt.
    /// </summary>
    internal RespRetryTransactionExecutor(RespExecutorBase inner, RespContext context, RetryController controller)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _failoverSource = inner.GetFailoverSource();
    }

    internal override bool Accumulates => true;

    internal override bool Transactional => true;

    public override int Database => _inner.Database;

    internal override IConnectionMultiplexer? ExposedMultiplexer => _inner.ExposedMultiplexer;

    internal override RespExecutorBase ResolveFor(in RedisKey key, RedisCommand command, CommandFlags flags)
        => _inner.ResolveFor(key, command, flags);

    // Recorded requests outlive the wrapper that handed them over - which is routinely disposed once its command is
    // queued - so a recorded RespRequest may alias the caller's arguments only for as long as that wrapper lives.
    internal override bool CopiesRequestOnSend => true;

    /// <summary>
    /// Reflects the most recent attempt, so after execution it tells whether the final attempt lost
    /// to a watched key.
    /// </summary>
    public bool WasWatchConflict => _watchConflict;

    /// <summary>
    /// A synchronous send would block on a reply that only exists once the whole transaction runs,
    /// so it is refused.
    /// </summary>
    public override RespPayload Send(in RespRequest request)
    {
        throw new NotSupportedException("A queued command cannot be waited on before the transaction is executed.");
    }

    public override ValueTask<RespPayload> SendAsync(RespRequest request, CancellationToken cancellationToken = default)
    {
        // The recording outlives the caller's request, so it keeps an owned copy.
        var owned = request.ToOwned();
        // Fire-and-forget payload commands get no proxy; the completed default handle is returned.
        if ((owned.Flags & CommandFlags.FireAndForget) != 0)
        {
            // No one waits on a fire-and-forget handle.
            Record(new RecordedPayload(owned, ownsRequest: true, null!, cancellationToken));
            return default;
        }

        var proxy = new TaskCompletionSource<RespPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        Record(new RecordedPayload(owned, ownsRequest: true, proxy, cancellationToken));
        return new ValueTask<RespPayload>(proxy.Task);
    }

    internal override ValueTask<TResult> SendTypedAsync<TResult>(
        RespRequest request,
        IRespHandler<TResult> handler,
        CancellationToken cancellationToken)
    {
        // Raw-payload requests go through AwaitUncached rather than being recorded here.
        if (typeof(TResult) == typeof(RespPayload)) return RespExecutor.AwaitUncached(this, request, handler, cancellationToken);

        // The recording outlives the caller's request, so it keeps an owned copy.
        var owned = request.ToOwned();
        // Fire-and-forget typed commands are still recorded and replayed, but the caller gets an
        // already completed default result.
        if ((owned.Flags & CommandFlags.FireAndForget) != 0)
        {
            Record(new Recorded<TResult>(owned, ownsRequest: true, handler, null, _inner, cancellationToken));
            return new ValueTask<TResult>(CompletedTask<TResult>.Default(null));
        }

        var proxy = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Record(new Recorded<TResult>(owned, ownsRequest: true, handler, proxy, _inner, cancellationToken));
        return new ValueTask<TResult>(proxy.Task);
    }

    /// <summary>
    /// Recording completes immediately only for fire-and-forget; otherwise the returned task
    /// follows the winning attempt's outcome.
    /// </summary>
    internal override ValueTask SendVoidAsync(RespRequest request, IRespHandler<bool> handler, CancellationToken cancellationToken)
    {
        var pending = SendTypedAsync(request, handler, cancellationToken);
        if (pending.IsCompletedSuccessfully)
        {
            // Reads the result to consume the completed ValueTask.
            _ = pending.Result;
            return default;
        }

        return new ValueTask(pending.AsTask());
    }

    /// <summary>
    /// Recording and execution share _sync, so a command cannot be added while ExecuteAsync takes
    /// the lists.
    /// </summary>
    private void Record(IRecorded recorded)
    {
        lock (_sync)
        {
            if (_executed != 0) throw new InvalidOperationException("This transaction has already been executed.");
            (_recorded ??= []).Add(recorded);
        }
    }

    public void AddCondition(Condition condition, Action<bool>? onVerdict = null)
    {
        if (condition is null) throw new ArgumentNullException(nameof(condition));
        lock (_sync)
        {
            if (_executed != 0) throw new InvalidOperationException("Operations cannot be added after the transaction has been executed.");
            (_conditions ??= []).Add(new(condition, onVerdict));
        }
    }

    /// <summary>
    /// The highest retry category among recorded commands; CommandRetryNever is used as the
    /// category mask, and an empty transaction gives None.
    /// </summary>
    public CommandFlags AggregateRetryCategory
    {
        get
        {
            var result = CommandFlags.None;
            lock (_sync)
            {
                if (_recorded is { } recorded)
                {
                    foreach (var entry in recorded)
                    {
                        var category = entry.Flags & CommandFlags.CommandRetryNever;
                        if (category > result) result = category;
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// The lists are taken and nulled under the lock, so a second call or a late Record fails
    /// instead of touching lists in use.
    /// </summary>
    public async Task<bool> ExecuteAsync(CommandFlags flags = CommandFlags.None)
    {
        List<IRecorded> recorded;
        List<RecordedCondition>? conditions;
        lock (_sync)
        {
            if (_executed != 0) throw new InvalidOperationException("This transaction has already been executed.");
            _executed = 1;
            // An empty transaction still runs, with no commands recorded.
            recorded = _recorded ?? [];
            conditions = _conditions;

            _recorded = null;
            _conditions = null;
        }

        try
        {
            return await ExecuteCoreAsync(flags, recorded, conditions).ConfigureAwait(false);
        }
        finally
        {
            // Whatever recorded state outlived the final attempt must not leak.
            foreach (var entry in recorded) entry.Release();
        }
    }

    /// <summary>
    /// There are two retry budgets: watch conflicts count against MaxWatchConflictAttempts, and
    /// exceptions count through CanRetry.
    /// </summary>
    private async Task<bool> ExecuteCoreAsync(CommandFlags flags, List<IRecorded> recorded, List<RecordedCondition>? conditions)
    {
        var attemptCount = 0;
        // A failover token is taken only when the controller tracks failover; otherwise no
        // failover can end the waits.
        var failover = _controller.TracksFailover ? _failoverSource?.Invoke() ?? CancellationToken.None : CancellationToken.None;

        // Without a watch there is no conflict retry to be had.
        var watchAttempt = 0;
        // With no conditions there is one attempt, so an uncommitted result is returned at once.
        int maxWatchAttempts = conditions is null ? 1 : _controller.MaxWatchConflictAttempts;

        while (true)
        {
            // Every attempt starts empty; recorded commands and conditions are replayed into it in
            // order.
            var attempt = new RespTransactionExecutor(_inner, _context, cloning: false);

            // Watches are taken per attempt, so a retried attempt re-issues its conditions.
            if (conditions is not null)
            {
                // Conditions are replayed before the commands so the watches are in place before
                // any queued command.
                foreach (var condition in conditions) condition.Replay(attempt);
            }

            // Each call overwrites its stored attempt handle; the previous attempt was drained by
            // DiscardAttempt.
            foreach (var call in recorded) call.Replay(attempt);

            // The attempt's own retry category replaces the caller's.
            var effectiveFlags = (flags & ~AttemptFlagsMask)
                | attempt.AggregateRetryCategory;

            try
            {
                // Commit false with no watch conflict is returned as is, not retried.
                var committed = await attempt.ExecuteAsync(effectiveFlags).ConfigureAwait(false);
                _watchConflict = attempt.WasWatchConflict;
                // The count is bumped before comparing: with 3 allowed attempts, the 1st and 2nd
                // conflicts retry and the 3rd is returned.
                if (!committed && _watchConflict && ++watchAttempt < maxWatchAttempts)
                {
                    // The conflict is invisible to the caller: discard the attempt and rerun the whole transaction.
                    DiscardAttempt(recorded, conditions);
                    // The wait before rerunning a conflicted transaction comes from the
                    // controller.
                    await _controller.WatchConflictDelayAsync().ConfigureAwait(false);
                    continue;
                }

                // The winning attempt's verdicts, then its outcomes, are what the caller is owed.
                if (conditions is not null) foreach (var condition in conditions) condition.Forward();

                List<Task>? pending = null;
                foreach (var call in recorded)
                {
                    // Verdicts are forwarded first, so condition callbacks run before queued
                    // result proxies complete.
                    var outcome = call.ForwardOutcome();
                    if (outcome is not null) (pending ??= []).Add(outcome);
                }

                // Unless the transaction is fire-and-forget, the queued outcomes are settled before it completes.
                if (pending is not null && (effectiveFlags & CommandFlags.FireAndForget) == 0)
                {
                    // For fire-and-forget the forwarding tasks run on without being awaited, and
                    // their faults land on the proxies.
                    foreach (var outcome in pending) await outcome.ConfigureAwait(false);
                }

                return committed;
            }
            catch (Exception ex)
            {
                // Any exception, including one from forwarding, goes through CanRetry, which may
                // also update the failover token.
                if (_controller.CanRetry(++attemptCount, ex, ref failover, out var failoverStart))
                {
                    DiscardAttempt(recorded, conditions);
                    await _controller.FailoverOrDelayAsync(failoverStart).ConfigureAwait(false);
                    continue;
                }

                // When retries run out, every proxy gets the final exception, and the caller's
                // awaited task also throws it.
                foreach (var call in recorded) call.Fault(ex);
                throw;
            }
        }
    }

    // Drops a superseded attempt: its replies are returned and its verdicts forgotten, so only the next attempt's
    // reach the caller.
    private static void DiscardAttempt(List<IRecorded> recorded, List<RecordedCondition>? conditions)
    {
        // Pending replies must be released, or the superseded attempt's buffers stay held.
        foreach (var call in recorded) call.Drain();
        if (conditions is not null) foreach (var condition in conditions) condition.Reset();
    }

    /// <summary>
    /// A completed attempt is released inline; a pending one is released by a detached task, so the
    /// caller never waits on it.
    /// </summary>
    private static void DrainCore(ValueTask<RespPayload> attempt)
    {
        if (attempt.IsCompleted)
        {
            try
            {
                attempt.GetAwaiter().GetResult()?.Release();
            }
            catch
            {
                // A failed attempt has no reply to return the buffer of.
            }

            return;
        }

        _ = Drain(attempt);

        static async Task Drain(ValueTask<RespPayload> pending)
        {
            try
            {
                var payload = await pending.ConfigureAwait(false);
                payload?.Release();
            }
            catch
            {
                // A failed attempt has no reply to return the buffer of.
            }
        }
    }

    // A recorded command whose reply the caller's handler parses.
    private sealed class Recorded<TResult> : IRecorded
    {
        private readonly RespRequest _request;
        private readonly bool _ownsRequest;
        private readonly IRespHandler<TResult> _handler;
        private readonly TaskCompletionSource<TResult>? _proxy;
        /// <summary>
        /// Used to turn server auth errors into an auth fault, via RespExecutor.AuthFault, before
        /// they reach the proxy.
        /// </summary>
        private readonly RespExecutorBase? _authSource;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Valid only while _hasAttempt is set; it is cleared before the handle is consumed, so no
        /// handle is consumed twice.
        /// </summary>
        private ValueTask<RespPayload> _attempt;
        private bool _hasAttempt;

        public Recorded(
            in RespRequest request,
            bool ownsRequest,
            IRespHandler<TResult> handler,
            TaskCompletionSource<TResult>? proxy,
            RespExecutorBase? authSource,
            CancellationToken cancellationToken)
        {
            _request = request;
            _ownsRequest = ownsRequest;
            _handler = handler;
            _proxy = proxy;
            _authSource = authSource;
            _cancellationToken = cancellationToken;
        }

        public CommandFlags Flags => _request.Flags;

        public void Replay(RespTransactionExecutor attempt)
        {
            // A sub-result is issued but deliberately not awaited here: the proxy observes the winning attempt.
            _attempt = attempt.SendAsync(_request, _cancellationToken);
            _hasAttempt = true;
        }

        public Task? ForwardOutcome()
        {
            if (_proxy is null)
            {
                // A fire-and-forget sub-command: no one waits on the result. The attempt is still drained, so a
                // payload its command produced is returned to the buffer pool.
                Drain();
                return null;
            }

            // No attempt, no outcome: the proxy is left as it is.
            if (!_hasAttempt) return null;

            var attempt = _attempt;
            _attempt = default;
            _hasAttempt = false;

            if (attempt.IsCompleted)
            {
                Forward(attempt);
                return null;
            }

            return ForwardAsync(attempt);
        }

        private void Forward(ValueTask<RespPayload> attempt)
        {
            RespPayload? payload = null;
            try
            {
                payload = attempt.GetAwaiter().GetResult();
                // The payload is released in finally even after a successful parse, so the handler
                // must not keep it.
                _proxy!.TrySetResult(RespExecutor.Parse(_handler, payload));
            }
            catch (OperationCanceledException)
            {
                _proxy!.TrySetCanceled();
            }
            catch (RedisServerException ex) when (RespExecutor.AuthFault(_authSource, ex) is { } auth)
            {
                _proxy!.TrySetException(auth);
            }
            catch (Exception ex)
            {
                _proxy!.TrySetException(ex);
            }
            finally
            {
                // Release runs whether parsing succeeded or threw.
                payload?.Release();
            }
        }

        private async Task ForwardAsync(ValueTask<RespPayload> attempt)
        {
            RespPayload? payload = null;
            try
            {
                payload = await attempt.ConfigureAwait(false);
                _proxy!.TrySetResult(RespExecutor.Parse(_handler, payload));
            }
            catch (OperationCanceledException)
            {
                _proxy!.TrySetCanceled();
            }
            catch (RedisServerException ex) when (RespExecutor.AuthFault(_authSource, ex) is { } auth)
            {
                _proxy!.TrySetException(auth);
            }
            catch (Exception ex)
            {
                _proxy!.TrySetException(ex);
            }
            finally
            {
                payload?.Release();
            }
        }

        public void Drain()
        {
            if (!_hasAttempt) return;

            var attempt = _attempt;
            _attempt = default;
            _hasAttempt = false;
            DrainCore(attempt);
        }

        /// <summary>
        /// Drains first, so a pending reply still gets its buffer returned before the proxy is
        /// faulted.
        /// </summary>
        public void Fault(Exception ex)
        {
            Drain();
            _proxy?.TrySetException(ex);
        }

        /// <summary>
        /// Only owned copies are disposed; a borrowed request belongs to the caller.
        /// </summary>
        public void Release()
        {
            if (_ownsRequest) _request.Dispose();
        }
    }

    // A recorded command whose raw reply is handed to the caller.
    private sealed class RecordedPayload : IRecorded
    {
        private readonly RespRequest _request;
        private readonly bool _ownsRequest;
        private readonly TaskCompletionSource<RespPayload>? _proxy;
        private readonly CancellationToken _cancellationToken;
        private ValueTask<RespPayload> _attempt;
        private bool _hasAttempt;

        public RecordedPayload(in RespRequest request, bool ownsRequest, TaskCompletionSource<RespPayload>? proxy, CancellationToken cancellationToken)
        {
            _request = request;
            _ownsRequest = ownsRequest;
            _proxy = proxy;
            _cancellationToken = cancellationToken;
        }

        public CommandFlags Flags => _request.Flags;

        public void Replay(RespTransactionExecutor attempt)
        {
            _attempt = attempt.SendAsync(_request, _cancellationToken);
            _hasAttempt = true;
        }

        public Task? ForwardOutcome()
        {
            if (_proxy is null)
            {
                Drain();
                return null;
            }

            if (!_hasAttempt) return null;

            var attempt = _attempt;
            _attempt = default;
            _hasAttempt = false;

            if (attempt.IsCompleted)
            {
                Forward(attempt);
                return null;
            }

            return ForwardAsync(attempt);
        }

        private void Forward(ValueTask<RespPayload> attempt)
        {
            try
            {
                // The payload goes to the caller without release, so its buffer becomes the
                // caller's to return.
                _proxy!.TrySetResult(attempt.GetAwaiter().GetResult());
            }
            catch (OperationCanceledException)
            {
                _proxy!.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _proxy!.TrySetException(ex);
            }
        }

        private async Task ForwardAsync(ValueTask<RespPayload> attempt)
        {
            try
            {
                _proxy!.TrySetResult(await attempt.ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                _proxy!.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _proxy!.TrySetException(ex);
            }
        }

        public void Drain()
        {
            if (!_hasAttempt) return;

            var attempt = _attempt;
            _attempt = default;
            _hasAttempt = false;
            DrainCore(attempt);
        }

        public void Fault(Exception ex)
        {
            Drain();
            _proxy?.TrySetException(ex);
        }

        public void Release()
        {
            if (_ownsRequest) _request.Dispose();
        }
    }

    // A watched condition is recorded and re-issued into each attempt, and only the verdict of the winning attempt
    // reaches the caller.
    private sealed class RecordedCondition
    {
        private readonly Condition _condition;
        private readonly Action<bool>? _sink;
        private bool _hasVerdict;
        private bool _verdict;

        public RecordedCondition(Condition condition, Action<bool>? sink)
        {
            _condition = condition;
            _sink = sink;
        }

        /// <summary>
        /// OnVerdict is passed to each attempt, so a superseded attempt's verdict is overwritten or
        /// cleared by Reset.
        /// </summary>
        public void Replay(RespTransactionExecutor attempt) => attempt.AddCondition(_condition, OnVerdict);

        private void OnVerdict(bool satisfied)
        {
            _verdict = satisfied;
            _hasVerdict = true;
        }

        /// <summary>
        /// Without the reset, a discarded attempt's verdict could be forwarded when the next
        /// attempt reports none.
        /// </summary>
        public void Reset() => _hasVerdict = false;

        public void Forward()
        {
            // No verdict, no callback: the sink runs at most once, for the winning attempt.
            if (_hasVerdict) _sink?.Invoke(_verdict);
        }
    }

    private interface IRecorded
    {
        CommandFlags Flags { get; }
        void Replay(RespTransactionExecutor attempt);
        Task? ForwardOutcome();
        void Drain();
        void Fault(Exception ex);
        void Release();
    }
}
