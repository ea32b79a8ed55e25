/*
 * Adds extension members to Utf8JsonReader that check or convert the current token and then
 * advance one token, so a caller can walk a JSON document with a sequence of Read* calls, each
 * leaving the reader on the token after the one it consumed. The ref block holds the members that
 * move the reader; the in block holds the Expect checks, which only look at TokenType and never
 * advance. ReadStartArray, ReadEndObject and the other structural readers route through
 * ReadExpected, which is Expect followed by Read. A mismatch between the wanted and actual token
 * surfaces as InvalidOperationException, either from these checks or from the reader's own Get
 * methods.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Eltador.Integration.Extensions;

public static class Utf8JsonReaderExtensions
{
    /// <summary>
    /// The reader is taken by ref because Read mutates its position; without ref each call would
    /// advance a copy and the caller's reader would stay where it was.
    /// </summary>
    extension(ref Utf8JsonReader reader)
    {
        public bool ReadBoolean()
        {
            // The value is read before Read, since Read replaces the current token; the same order
            // repeats in every typed reader below.
            bool element = reader.GetBoolean();
            reader.Read();
            return element;
        }

        public sbyte ReadSByte()
        {
            sbyte element = reader.GetSByte();
            reader.Read();
            return element;
        }

        public byte ReadByte()
        {
            byte element = reader.GetByte();
            reader.Read();
            return element;
        }

        public short ReadInt16()
        {
            short element = reader.GetInt16();
            reader.Read();
            return element;
        }

        public ushort ReadUInt16()
        {
            ushort element = reader.GetUInt16();
            reader.Read();
            return element;
        }

        public int ReadInt32()
        {
            int element = reader.GetInt32();
            reader.Read();
            return element;
        }

        public uint ReadUInt32()
        {
            uint element = reader.GetUInt32();
            reader.Read();
            return element;
        }

        public long ReadInt64()
        {
            long element = reader.GetInt64();
            reader.Read();
            return element;
        }

        public ulong ReadUInt64()
        {
            ulong element = reader.GetUInt64();
            reader.Read();
            return element;
        }

        public float ReadSingle()
        {
            float element = reader.GetSingle();
            reader.Read();
            return element;
        }

        public double ReadDouble()
        {
            double element = reader.GetDouble();
            reader.Read();
            return element;
        }

        public decimal ReadDecimal()
        {
            decimal element = reader.GetDecimal();
            reader.Read();
            return element;
        }

        public DateTime ReadDateTime()
        {
            DateTime element = reader.GetDateTime();
            reader.Read();
            return element;
        }

        public DateTimeOffset ReadDateTimeOffset()
        {
            DateTimeOffset element = reader.GetDateTimeOffset();
            reader.Read();
            return element;
        }

        public Guid ReadGuid()
        {
            Guid element = reader.GetGuid();
            reader.Read();
            return element;
        }

        public byte[] ReadBytesFromBase64()
        {
            byte[] element = reader.GetBytesFromBase64();
            reader.Read();
            return element;
        }

        public string ReadString()
        {
            JsonTokenType tokenType = reader.TokenType;
            // A Null token is let through as well as String, so a JSON null reaches GetString
            // rather than throwing here.
            if (tokenType is not (JsonTokenType.String or JsonTokenType.Null))
            {
                throw new InvalidOperationException($"Expected a {JsonTokenType.String} token but got, {reader.TokenType}.");
            }
            string element = reader.GetString()!;
            reader.Read();
            return element;
        }

        // Like the other readers this advances, from the name onto its value.
        public string ReadPropertyName()
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                throw new InvalidOperationException($"Expected a {JsonTokenType.PropertyName} token but got, {reader.TokenType}.");
            }
            string element = reader.GetString()!;
            reader.Read();
            return element;
        }

        public void ReadStartArray()
        {
            reader.ReadExpected(JsonTokenType.StartArray);
        }

        public void ReadEndArray()
        {
            reader.ReadExpected(JsonTokenType.EndArray);
        }

        public void ReadStartObject()
        {
            reader.ReadExpected(JsonTokenType.StartObject);
        }

        public void ReadEndObject()
        {
            reader.ReadExpected(JsonTokenType.EndObject);
        }

        public void ReadNull()
        {
            reader.ReadExpected(JsonTokenType.Null);
        }

        // Returns the token that matched before advancing, so the caller can branch on it; for
        // example, with [StartObject, Null] on a null value it returns Null and the reader moves
        // past it.
        public JsonTokenType ReadExpected(ReadOnlySpan<JsonTokenType> expected)
        {
            JsonTokenType result = reader.Expect(expected);
            reader.Read();
            return result;
        }

        public void ReadExpected(JsonTokenType expected)
        {
            reader.Expect(expected);
            reader.Read();
        }
    }

    /// <summary>
    /// Taken by in, since these checks only read TokenType and must not change the caller's
    /// position.
    /// </summary>
    extension(in Utf8JsonReader reader)
    {
        public JsonTokenType Expect(ReadOnlySpan<JsonTokenType> expected)
        {
            JsonTokenType tokenType = reader.TokenType;
            // JsonTokenType is backed by a byte, so AsBytes views the span as one byte per entry
            // and Contains compares the token's byte value against each.
            if (!MemoryMarshal.AsBytes(expected).Contains((byte)tokenType))
            {
                throw new InvalidOperationException($"Expected a [{(string.Join(", ", expected.ToArray()))}] token but got, {tokenType}.");
            }

            return tokenType;
        }

        public void Expect(JsonTokenType expected)
        {
            if (reader.TokenType != expected)
            {
                throw new InvalidOperationException($"Expected a {expected} token but got, {reader.TokenType}.");
            }
        }
    }
}
