/*
 * Internal contract pairing a Map call on a mutator with an untyped UnMapper object.
 */
namespace StackExchange.Redis
{
    internal interface IRedisArgs
    {
        void Map(IRedisArgsMutator mutator);

        object UnMapper { get; }
    }
}
