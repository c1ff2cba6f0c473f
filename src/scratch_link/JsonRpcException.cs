/*
 * An exception that carries a JSON-RPC error code and an optional data string beside its message.
 * The factory methods fix the code and message of each error kind and put the caller's text into
 * data. Session.HandleMessage answers a call with any of these that it throws, and turns other
 * exceptions into ApplicationError.
 */
using System;
using JsonRpcConverters;
using Newtonsoft.Json;

namespace scratch_link
{
    /// <summary>
    /// A JSON-RPC 2.0 error. Every error object is written and read through JsonRpcExceptionConverter.
    /// </summary>
    [JsonConverter(typeof(JsonRpcExceptionConverter))]
    public class JsonRpcException : Exception
    {
        public int Code { get; }

        public string JsonRpcData { get; }

        public JsonRpcException(int code, string message, string data)
            : base(message)
        {
            Code = code;
            // Data may be null; the converter then writes no data property.
            JsonRpcData = data;
        }

        public static JsonRpcException InvalidRequest(string data)
        {
            return new JsonRpcException(-32600, "Invalid Request", data);
        }

        public static JsonRpcException MethodNotFound(string data)
        {
            return new JsonRpcException(-32601, "Method not found", data);
        }

        public static JsonRpcException InvalidParams(string data)
        {
            return new JsonRpcException(-32602, "Invalid params", data);
        }

        public static JsonRpcException ApplicationError(string data)
        {
            return new JsonRpcException(-32500, "Application error", data);
        }
    }
}
