/*
 * Gets the bytes a JSON-RPC call sends from its params object, and rejects a missing message or an
 * unknown encoding with Invalid params (-32602).
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using scratch_link;

namespace DataEncoding
{
    internal static class EncodingHelpers
    {
        /// <summary>
        /// The bytes of "message": UTF-8 text, or Base64 when "encoding" is "base64".
        /// </summary>
        internal static byte[] DecodeBuffer(JObject parameters)
        {
            var message = parameters["message"]?.ToString();
            if (message == null)
            {
                throw JsonRpcException.InvalidParams("Missing 'message' parameter.");
            }

            var encoding = parameters["encoding"]?.ToString();
            // Only an absent encoding means UTF-8 text; the match is case-sensitive, so "Base64"
            // falls to the error.
            switch (encoding)
            {
                case null:
                    return Encoding.UTF8.GetBytes(message);
                case "base64":
                    // Malformed Base64 throws FormatException, not Invalid params.
                    return Convert.FromBase64String(message);
                default:
                    throw JsonRpcException.InvalidParams("Unsupported encoding: " + encoding);
            }
        }
    }
}
