/*
 * Supplies MessagePack formatters for five types in the BelveTia namespace, writing each object as
 * a map keyed by property name. A caller asks the singleton Instance for a formatter of T. The
 * per-T static cache then asks the helper once, which looks the type up in a table and builds the
 * matching nested formatter, or yields null for any other type. Each formatter writes a map
 * header, then raw key bytes followed by the value. It reads maps back by matching key length and
 * a packed key value, skipping whatever it does not recognise. Strings, lists and the nested data
 * object are handled through options.Resolver.
 */
using MessagePack;
using MessagePack.Formatters;
using System;


namespace MessagePack
{
    using System;

    /// <summary>
    /// Resolver that only knows the five BelveTia types; for every other T it hands back null,
    /// which MessagePack resolvers treat as "not handled" so a composite resolver can try the next
    /// one.
    /// </summary>
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// Single shared instance; the private constructor means all callers go through this field.
        /// </summary>
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        private GeneratedMessagePackResolver()
        {
        }

        /// <summary>
        /// Costs one static field read per call, because the formatter lookup happened once in
        /// FormatterCache&lt;T&gt;'s static constructor.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// One closed generic class per requested T, so the CLR runs each static constructor at
        /// most once and the result is cached for the process lifetime without locks.
        /// </summary>
        private static class FormatterCache<T>
        {
            /// <summary>
            /// Remains null when the helper does not know T, so GetFormatter&lt;T&gt; returns null
            /// for unsupported types.
            /// </summary>
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                // The helper must return a formatter for exactly T; otherwise the cast below
                // throws inside the static constructor and every later use of this T fails with a
                // type initialization error.
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// Maps each supported type to a small index used by the switch in GetFormatter; the
            /// indices here and the cases there must be kept in step when a type is added or
            /// removed.
            /// </summary>
            private static readonly global::System.Collections.Generic.Dictionary<Type, int> lookup = new global::System.Collections.Generic.Dictionary<Type, int>(5)
            {
                {typeof(global::BelveTia.AlternativeChatGptResponse), 0 },
                {typeof(global::BelveTia.ChatGptError), 1 },
                {typeof(global::BelveTia.ChatGptResponse), 2 },
                {typeof(global::BelveTia.ChatGptResponseData), 3 },
                {typeof(global::BelveTia.SimpleChatGptResponse), 4 },
            };

            /// <summary>
            /// Builds a new formatter object on each call, but because only FormatterCache&lt;T&gt;
            /// calls it, each formatter is in practice created once per type.
            /// </summary>
            internal static object GetFormatter(Type t)
            {
                int key;
                // Unknown types end here with null rather than an exception.
                if (!lookup.TryGetValue(t, out key)) return null;

                switch (key)
                {
                    case 0: return new GeneratedMessagePackResolver.BelveTia.AlternativeChatGptResponseFormatter();
                    case 1: return new GeneratedMessagePackResolver.BelveTia.ChatGptErrorFormatter();
                    case 2: return new GeneratedMessagePackResolver.BelveTia.ChatGptResponseFormatter();
                    case 3: return new GeneratedMessagePackResolver.BelveTia.ChatGptResponseDataFormatter();
                    case 4: return new GeneratedMessagePackResolver.BelveTia.SimpleChatGptResponseFormatter();
                    // Not reachable while the table holds only indices 0 to 4, but keeps the
                    // method returning null if the two get out of step.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Groups the formatters under the same name as the namespace of the types they handle; it
        /// holds no state of its own.
        /// </summary>
        internal class BelveTia
        {
            /// <summary>
            /// Reads and writes a three-entry map with Code as an int and Message and Data as
            /// strings.
            /// </summary>
            internal sealed class AlternativeChatGptResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::BelveTia.AlternativeChatGptResponse>
            {

                /// <summary>
                /// Each of these returns a fixed byte sequence that Serialize copies verbatim into
                /// the output as a map key, so the key needs no encoding at write time.
                /// </summary>
                private static global::System.ReadOnlySpan<byte> GetSpan_Code() => new byte[5] { 164, 99, 111, 100, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Message() => new byte[8] { 167, 109, 101, 115, 115, 97, 103, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Data() => new byte[5] { 164, 100, 97, 116, 97 };


                /// <summary>
                /// A null value becomes a single nil; otherwise the output is a map whose header
                /// count must equal the number of key/value pairs written below.
                /// </summary>
                public void Serialize(ref MessagePackWriter writer, global::BelveTia.AlternativeChatGptResponse value, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNil();
                        return;
                    }

                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    // This count of 3 matches the three WriteRaw/value pairs that follow; adding
                    // or removing a property without changing it produces a malformed map.
                    writer.WriteMapHeader(3);
                    writer.WriteRaw(GetSpan_Code());
                    // Code is written directly as an integer, without a resolver lookup, and
                    // Deserialize reads it back with ReadInt32.
                    writer.Write(value.Code);
                    writer.WriteRaw(GetSpan_Message());
                    // The string formatter from options.Resolver writes a nil for a null Message,
                    // so null strings round-trip as null.
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
                    writer.WriteRaw(GetSpan_Data());
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Data, options);
                }

                /// <summary>
                /// Returns null for a nil, otherwise a new object filled from whatever keys the map
                /// holds. Missing keys leave their property at the default from the parameterless
                /// constructor, and a repeated key overwrites the earlier value.
                /// </summary>
                public global::BelveTia.AlternativeChatGptResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (reader.TryReadNil())
                    {
                        return null;
                    }

                    // Counts one level of nesting against the options' maximum depth before
                    // reading members; the matching decrement is just before the return.
                    options.Security.DepthStep(ref reader);
                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    // An empty map skips the loop and yields a default-constructed object.
                    var length = reader.ReadMapHeader();
                    var result = new global::BelveTia.AlternativeChatGptResponse();

                    for (int i = 0; i < length; i++)
                    {
                        // Reads the key as raw UTF-8 bytes, so matching below compares bytes
                        // without creating a string.
                        var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                        // Switching on key length first narrows each candidate set, so a single
                        // packed comparison then decides the property.
                        switch (stringKey.Length)
                        {
                            // Keys of any other length cannot belong to this type, so their value
                            // is skipped to keep the reader aligned on the next key.
                            default:
                                reader.Skip();
                                continue;
                            case 4:
                                // GetKey packs the key's bytes into a ulong, so the two four-byte
                                // property names are told apart by one integer comparison each.
                                switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                {
                                    case 1701080931UL:
                                        // Throws if the stored value is not an integer that fits
                                        // in an int.
                                        result.Code = reader.ReadInt32();
                                        continue;
                                    case 1635017060UL:
                                        result.Data = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    // A four-byte key matching neither property is ignored, with
                                    // its value consumed so the loop stays aligned.
                                    default:
                                        reader.Skip();
                                        continue;
                                }
                            case 7:
                                // Seven-byte keys have only one valid match, so a plain inequality
                                // test replaces a nested switch.
                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 28542640894207341UL)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                // Matched key: the value is read through the resolver's string
                                // formatter, which returns null for a nil.
                                result.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                continue;
                        }
                    }

                    // Undoes the DepthStep above so sibling values later in the stream are
                    // measured from the correct depth.
                    reader.Depth--;
                    return result;
                }
            }


            /// <summary>
            /// Same map layout and key matching as AlternativeChatGptResponseFormatter, applied to
            /// ChatGptError: Code as int, Message and Data as strings.
            /// </summary>
            internal sealed class ChatGptErrorFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::BelveTia.ChatGptError>
            {

                private static global::System.ReadOnlySpan<byte> GetSpan_Code() => new byte[5] { 164, 99, 111, 100, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Message() => new byte[8] { 167, 109, 101, 115, 115, 97, 103, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Data() => new byte[5] { 164, 100, 97, 116, 97 };


                public void Serialize(ref MessagePackWriter writer, global::BelveTia.ChatGptError value, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNil();
                        return;
                    }

                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    // Three pairs follow, so the header count stays at 3.
                    writer.WriteMapHeader(3);
                    writer.WriteRaw(GetSpan_Code());
                    writer.Write(value.Code);
                    writer.WriteRaw(GetSpan_Message());
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
                    writer.WriteRaw(GetSpan_Data());
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Data, options);
                }

                /// <summary>
                /// Behaves like the other Deserialize methods here: unknown keys are skipped,
                /// missing ones keep defaults, and the last duplicate wins.
                /// </summary>
                public global::BelveTia.ChatGptError Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (reader.TryReadNil())
                    {
                        return null;
                    }

                    options.Security.DepthStep(ref reader);
                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    var length = reader.ReadMapHeader();
                    var result = new global::BelveTia.ChatGptError();

                    for (int i = 0; i < length; i++)
                    {
                        var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                        switch (stringKey.Length)
                        {
                            default:
                                reader.Skip();
                                continue;
                            case 4:
                                switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                {
                                    case 1701080931UL:
                                        result.Code = reader.ReadInt32();
                                        continue;
                                    case 1635017060UL:
                                        result.Data = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        reader.Skip();
                                        continue;
                                }
                            case 7:
                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 28542640894207341UL)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                result.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                continue;
                        }
                    }

                    reader.Depth--;
                    return result;
                }
            }


            /// <summary>
            /// Same three keys as the error formatter, but Data is a nested ChatGptResponseData
            /// object instead of a string.
            /// </summary>
            internal sealed class ChatGptResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::BelveTia.ChatGptResponse>
            {

                private static global::System.ReadOnlySpan<byte> GetSpan_Code() => new byte[5] { 164, 99, 111, 100, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Message() => new byte[8] { 167, 109, 101, 115, 115, 97, 103, 101 };
                private static global::System.ReadOnlySpan<byte> GetSpan_Data() => new byte[5] { 164, 100, 97, 116, 97 };


                public void Serialize(ref MessagePackWriter writer, global::BelveTia.ChatGptResponse value, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNil();
                        return;
                    }

                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    writer.WriteMapHeader(3);
                    writer.WriteRaw(GetSpan_Code());
                    writer.Write(value.Code);
                    writer.WriteRaw(GetSpan_Message());
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
                    writer.WriteRaw(GetSpan_Data());
                    // Delegates to the resolver, which for this type reaches
                    // ChatGptResponseDataFormatter through this same resolver when it is part of
                    // options.Resolver; a null Data is written as nil there.
                    resolver.GetFormatterWithVerify<global::BelveTia.ChatGptResponseData>().Serialize(ref writer, value.Data, options);
                }

                public global::BelveTia.ChatGptResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (reader.TryReadNil())
                    {
                        return null;
                    }

                    options.Security.DepthStep(ref reader);
                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    var length = reader.ReadMapHeader();
                    var result = new global::BelveTia.ChatGptResponse();

                    for (int i = 0; i < length; i++)
                    {
                        var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                        switch (stringKey.Length)
                        {
                            default:
                                reader.Skip();
                                continue;
                            case 4:
                                switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                                {
                                    case 1701080931UL:
                                        result.Code = reader.ReadInt32();
                                        continue;
                                    case 1635017060UL:
                                        // Reads the nested map with the same options, so its
                                        // DepthStep counts one level deeper than this object.
                                        result.Data = resolver.GetFormatterWithVerify<global::BelveTia.ChatGptResponseData>().Deserialize(ref reader, options);
                                        continue;
                                    default:
                                        reader.Skip();
                                        continue;
                                }
                            case 7:
                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 28542640894207341UL)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                result.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                continue;
                        }
                    }

                    reader.Depth--;
                    return result;
                }
            }


            /// <summary>
            /// Handles a one-entry map whose only key carries a list of strings.
            /// </summary>
            internal sealed class ChatGptResponseDataFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::BelveTia.ChatGptResponseData>
            {

                private static global::System.ReadOnlySpan<byte> GetSpan_Messages() => new byte[9] { 168, 109, 101, 115, 115, 97, 103, 101, 115 };


                public void Serialize(ref MessagePackWriter writer, global::BelveTia.ChatGptResponseData value, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNil();
                        return;
                    }

                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    // One pair follows, so the header count is 1.
                    writer.WriteMapHeader(1);
                    writer.WriteRaw(GetSpan_Messages());
                    // The list is written by the resolver's List<string> formatter, which covers a
                    // null list and the elements alike.
                    resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Serialize(ref writer, value.Messages, options);
                }

                public global::BelveTia.ChatGptResponseData Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (reader.TryReadNil())
                    {
                        return null;
                    }

                    options.Security.DepthStep(ref reader);
                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    var length = reader.ReadMapHeader();
                    var result = new global::BelveTia.ChatGptResponseData();

                    for (int i = 0; i < length; i++)
                    {
                        var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                        switch (stringKey.Length)
                        {
                            default:
                                reader.Skip();
                                continue;
                            case 8:
                                // The only eight-byte property name; any other eight-byte key is
                                // skipped.
                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 8315165955255919981UL)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                // Replaces Messages with the list read from the stream, which may
                                // be null if the stored value is nil.
                                result.Messages = resolver.GetFormatterWithVerify<global::System.Collections.Generic.List<string>>().Deserialize(ref reader, options);
                                continue;
                        }
                    }

                    reader.Depth--;
                    return result;
                }
            }


            /// <summary>
            /// Smallest layout here: a one-entry map holding only Message as a string.
            /// </summary>
            internal sealed class SimpleChatGptResponseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::BelveTia.SimpleChatGptResponse>
            {

                private static global::System.ReadOnlySpan<byte> GetSpan_Message() => new byte[8] { 167, 109, 101, 115, 115, 97, 103, 101 };


                public void Serialize(ref MessagePackWriter writer, global::BelveTia.SimpleChatGptResponse value, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (value == null)
                    {
                        writer.WriteNil();
                        return;
                    }

                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    // Header count 1 matches the single Message pair.
                    writer.WriteMapHeader(1);
                    writer.WriteRaw(GetSpan_Message());
                    resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Message, options);
                }

                public global::BelveTia.SimpleChatGptResponse Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                {
                    if (reader.TryReadNil())
                    {
                        return null;
                    }

                    options.Security.DepthStep(ref reader);
                    global::MessagePack.IFormatterResolver resolver = options.Resolver;
                    var length = reader.ReadMapHeader();
                    var result = new global::BelveTia.SimpleChatGptResponse();

                    for (int i = 0; i < length; i++)
                    {
                        var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                        switch (stringKey.Length)
                        {
                            default:
                                reader.Skip();
                                continue;
                            // Only seven-byte keys can match; every other length falls to the
                            // default branch and is skipped.
                            case 7:
                                if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 28542640894207341UL)
                                {
                                    reader.Skip();
                                    continue;
                                }

                                result.Message = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                continue;
                        }
                    }

                    // Restores the depth raised by DepthStep before the object is returned.
                    reader.Depth--;
                    return result;
                }
            }
        }
    }
}
