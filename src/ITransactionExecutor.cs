using System.Threading.Tasks;

namespace StackExchange.Redis;

/// <summary>
/// Executes a transaction and reports its outcome.
/// </summary>
internal interface ITransactionExecutor
{
    /// <summary>
    /// Registers a transaction condition and an optional callback to be invoked when the verdict is known.
    /// </summary>
    void AddCondition(Condition condition, System.Action<bool>? onVerdict = null);

    /// <summary>
    /// Executes the transaction and reports its outcome as a boolean.
    /// </summary>
    Task<bool> ExecuteAsync(CommandFlags flags = CommandFlags.None);

    /// <summary>True if the most recent execution hit a watch conflict.</summary>
    bool WasWatchConflict { get; }

    /// <summary>The aggregate retry category of the most recent execution.</summary>
    CommandFlags AggregateRetryCategory { get; }
}
