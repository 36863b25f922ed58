using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Jalvivex.Workflows.Hosting.Publisher
{
    /// <summary>
    /// Reads a JSON <c>Id</c> property from a workflow-definition payload with a bounded
    /// <see cref="JsonDocument"/>. Payloads without a readable <c>Id</c> yield null.
    /// </summary>
    internal static class CompiledWorkflowReader
    {
        private const int FormatVersionLength = 4;
        private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("BWAURORAWF");
        private static readonly int HeaderLength = MagicBytes.Length + FormatVersionLength + sizeof(int);

        public static Guid? TryReadWorkflowId(byte[] data)
        {
            if (data is null || data.Length == 0)
                return null;

            try
            {
                bool compressed = HasMagicPrefix(data);
                string json = compressed
                    ? ReadCompressed(data)
                    : Encoding.UTF8.GetString(data);

                // Bounded depth: untrusted payloads must never drive unbounded recursion.
                using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 256 });
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("Id", out JsonElement idElement)
                    && idElement.ValueKind == JsonValueKind.String
                    && Guid.TryParse(idElement.GetString(), out Guid id))
                {
                    return id;
                }
            }
            catch
            {
                // Unreadable payloads surface to callers as a null Id.
            }

            return null;
        }

        private static bool HasMagicPrefix(byte[] data)
        {
            if (data.Length < MagicBytes.Length)
                return false;

            for (int i = 0; i < MagicBytes.Length; i++)
            {
                if (data[i] != MagicBytes[i])
                    return false;
            }

            return true;
        }

        private static string ReadCompressed(byte[] data)
        {
            if (data.Length < HeaderLength)
                throw new InvalidOperationException("Invalid container format: header is truncated.");

            int offset = MagicBytes.Length + FormatVersionLength;
            int payloadLength = BitConverter.ToInt32(data, offset);
            offset += sizeof(int);

            if (payloadLength < 0 || payloadLength > data.Length - offset)
                throw new InvalidOperationException("Invalid container format: payload length is out of range.");

            using MemoryStream compressedStream = new MemoryStream(data, offset, payloadLength, writable: false);
            using DeflateStream deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress);
            using MemoryStream decompressedStream = new MemoryStream();
            deflateStream.CopyTo(decompressedStream);
            return Encoding.UTF8.GetString(decompressedStream.GetBuffer(), 0, (int)decompressedStream.Length);
        }
    }
}
