namespace StackExchange.Redis
{
    /// <summary>
    /// Rewrites the values of an argument set; see <see cref="IRedisArgs.Map"/>.
    /// </summary>
    internal interface IRedisArgsMutator
    {
    }
}
