using System;
using System.Collections;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Stable FNV-1a content hashing for the Grasshopper parameter wrappers.
    /// </summary>
    internal static class ContentHash
    {
        /// <summary>
        /// The FNV-1a 32-bit offset basis, stored as a signed int so the arithmetic stays in int.
        /// The unchecked cast is needed because the constant is above int.MaxValue.
        /// </summary>
        private const int FnvOffset = unchecked((int)2166136261);
        private const int FnvPrime = 16777619;

        /// <summary>FNV-1a over the given bytes.</summary>
        internal static int OfBytes(byte[] bytes)
        {
            // Null and empty input both hash to the offset basis, so they cannot be told apart
            // from each other.
            if (bytes == null || bytes.Length == 0) return FnvOffset;
            int h = FnvOffset;
            foreach (byte b in bytes)
            {
                // XOR comes before multiply, which is what makes this FNV-1a rather than FNV-1.
                // Overflow wraps because the project does not enable checked arithmetic.
                h = (h ^ b) * FnvPrime;
            }

            return h;
        }

        /// <summary>
        /// Content hash of a protobuf message, normalising the per-instance
        /// MetaData ids in place first.
        /// </summary>
        internal static int OfMessage(IMessage message)
        {
            // A null message hashes to 0, which differs from the offset basis returned for empty
            // bytes.
            if (message == null) return 0;
            // This mutates the caller's message. Every MetaData id is cleared before serialising,
            // so two otherwise equal messages with different ids hash the same.
            NormalizeInstanceIds(message);
            return OfBytes(message.ToByteArray());
        }

        private static void NormalizeInstanceIds(IMessage message)
        {
            // The match is on the descriptor's short name only, so any message type called
            // MetaData is affected, whatever its package.
            if (message.Descriptor.Name == "MetaData")
            {
                FieldDescriptor idField = message.Descriptor.FindFieldByName("id");
                // The id is only cleared when it is a string field. Any other field type is left
                // as it is.
                if (idField != null && idField.FieldType == FieldType.String)
                {
                    idField.Accessor.SetValue(message, "");
                }
            }

            foreach (FieldDescriptor field in message.Descriptor.Fields.InDeclarationOrder())
            {
                // Map fields and scalar fields are skipped, so a MetaData message held as a map
                // value keeps its id.
                if (field.IsMap || field.FieldType != FieldType.Message) continue;
                if (field.IsRepeated)
                {
                    if (field.Accessor.GetValue(message) is IEnumerable list)
                    {
                        foreach (object item in list)
                        {
                            if (item is IMessage child) NormalizeInstanceIds(child);
                        }
                    }
                }
                else if (field.Accessor.GetValue(message) is IMessage child)
                {
                    NormalizeInstanceIds(child);
                }
            }
        }

        /// <summary>FNV-1a over the text's UTF-16 code units, independent of the code page.</summary>
        internal static int OfString(string text)
        {
            // Null and empty text hash to the offset basis, the same value OfBytes gives for empty
            // bytes.
            if (string.IsNullOrEmpty(text)) return FnvOffset;
            int h = FnvOffset;
            foreach (char c in text)
            {
                // Each UTF-16 code unit is fed whole, not split into bytes. For example, 'A'
                // (0x41) is XORed in as one value.
                h = (h ^ c) * FnvPrime;
            }

            return h;
        }

        internal static int Combine(int a, int b)
        {
            // A simple order-dependent mix, so swapping a and b changes the result. For example,
            // Combine(1, 2) = 33 and Combine(2, 1) = 63. Overflow wraps.
            return (a * 31) + b;
        }

        /// <summary>A fresh identity used when content conversion fails.</summary>
        internal static int Fallback()
        {
            // Each call gives a new value, so two failed conversions of equal content will not
            // hash alike.
            return Guid.NewGuid().GetHashCode();
        }

        /// <summary>Identity of a reference wrapper's payload with no value-level hash of its own.</summary>
        internal static int OfReference(object value)
        {
            // The value comes from the object's identity, not its content, and it ignores any
            // Equals or GetHashCode override. Null gives 0.
            return value == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }
    }
}
