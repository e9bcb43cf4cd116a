// Stand-in for the RESP reader library's RespReader: reads one reply that is held in memory, with only the members
// that the library's parsers call.
using System;
using System.Buffers.Text;
using System.Text;

namespace RESPite.Messages;

/// <summary>
/// A reader positioned on one element of a RESP reply: a scalar (simple string, error, integer or bulk string),
/// an aggregate (array or map), or a null (<c>$-1</c>, <c>*-1</c> or <c>_</c>).
/// </summary>
/// <remarks>
/// The whole element is measured when the reader is made, so a truncated or malformed frame throws
/// <see cref="RespException"/> there.
/// </remarks>
public readonly ref struct RespReader
{
    private readonly byte _prefix;
    /// <summary>
    /// The children of an aggregate (a map counts its keys and values), the length of a bulk string, or -1 for a null.
    /// </summary>
    private readonly int _count;
    /// <summary>
    /// The payload of a scalar, or the bytes of an aggregate's children.
    /// </summary>
    private readonly ReadOnlySpan<byte> _body;
    /// <summary>
    /// The bytes of the whole element, header included.
    /// </summary>
    private readonly int _length;

    /// <summary>
    /// Positions a reader on the element at the start of <paramref name="reply"/>; bytes after it are not read.
    /// </summary>
    public RespReader(ReadOnlySpan<byte> reply)
    {
        _length = Measure(reply, out _prefix, out _count, out var header);
        _body = _prefix switch
        {
            (byte)'+' or (byte)'-' or (byte)':' => reply[1..(header - 2)],
            (byte)'$' => reply.Slice(header, Math.Max(_count, 0)),
            _ => reply[header.._length],
        };
    }

    /// <summary>
    /// True for a null bulk string, a null array, and the RESP3 null.
    /// </summary>
    public bool IsNull => _count < 0;

    /// <summary>
    /// True for an array or a map that is not null.
    /// </summary>
    public bool IsAggregate => _prefix is (byte)'*' or (byte)'%' && !IsNull;

    /// <summary>
    /// True for a simple string, an error, an integer or a bulk string that is not null.
    /// </summary>
    public bool IsScalar => _prefix is (byte)'+' or (byte)'-' or (byte)':' or (byte)'$' && !IsNull;

    /// <summary>
    /// The children of an aggregate, in reply order; none for any other element.
    /// </summary>
    public AggregateEnumerator AggregateChildren() => new(_body, IsAggregate ? _count : 0);

    /// <summary>
    /// The payload bytes of a scalar.
    /// </summary>
    public ReadOnlySpan<byte> ScalarSpan() => IsScalar ? _body : throw new RespException("The element is not a scalar.");

    /// <summary>
    /// The payload of a scalar, as UTF-8 text.
    /// </summary>
    public string ReadString() => Encoding.UTF8.GetString(ScalarSpan());

    /// <summary>
    /// Reads a scalar whose whole payload is a 64-bit integer; false for anything else.
    /// </summary>
    public bool TryReadInt64(out long value)
    {
        value = 0;
        return IsScalar && Utf8Parser.TryParse(_body, out value, out var used) && used == _body.Length;
    }

    /// <summary>
    /// Measures the element at the start of <paramref name="span"/>: its type, its child count or bulk length,
    /// the length of its header line, and (the result) the length of the whole element.
    /// </summary>
    private static int Measure(ReadOnlySpan<byte> span, out byte prefix, out int count, out int header)
    {
        var lineEnd = span.IndexOf("\r\n"u8);
        if (lineEnd < 1) throw new RespException(lineEnd < 0 ? "Truncated RESP frame." : "Empty RESP header.");
        prefix = span[0];
        var line = span[1..lineEnd];
        header = lineEnd + 2;
        count = 0;
        switch (prefix)
        {
            case (byte)'+' or (byte)'-' or (byte)':':
                return header;
            case (byte)'_' when line.IsEmpty:
                count = -1;
                return header;
            case (byte)'$' or (byte)'*' or (byte)'%':
                if (!Utf8Parser.TryParse(line, out count, out var used) || used != line.Length || count < -1)
                {
                    throw new RespException("Malformed RESP length.");
                }
                break;
            default:
                throw new RespException("Unexpected RESP type.");
        }

        var length = header;
        if (prefix == (byte)'$' && count >= 0)
        {
            if (span.Length - length - 2 < count) throw new RespException("Truncated RESP frame.");
            length += count + 2;
            if (!span[(length - 2)..length].SequenceEqual("\r\n"u8)) throw new RespException("Malformed bulk string.");
        }
        else if (prefix != (byte)'$')
        {
            if (prefix == (byte)'%' && count > 0) count *= 2;
            for (var i = 0; i < count; i++) length += Measure(span[length..], out _, out _, out _);
        }
        return length;
    }

    /// <summary>
    /// Walks the children of an aggregate; <see cref="Value"/> is the reader of the current child.
    /// </summary>
    public ref struct AggregateEnumerator
    {
        private ReadOnlySpan<byte> _rest;
        private int _remaining;

        /// <summary>
        /// The current child, which a parser may read through a reference.
        /// </summary>
        public RespReader Value;

        internal AggregateEnumerator(ReadOnlySpan<byte> children, int count)
        {
            _rest = children;
            _remaining = count;
            Value = default;
        }

        /// <summary>
        /// Moves to the next child; false once every child has been read.
        /// </summary>
        public bool MoveNext()
        {
            if (_remaining == 0) return false;
            Value = new RespReader(_rest);
            _rest = _rest[Value._length..];
            _remaining--;
            return true;
        }
    }
}
