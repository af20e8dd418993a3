/*
 * Describes an outgoing JSON-RPC call: id, method name, version defaulting to "2.0", and named
 * params.
 */
using System;
using System.Collections.Generic;

namespace MelmeNo
{
    public class PostData
    {
        public string id;
        public string method;
        public string jsonrpc = "2.0";
        public Dictionary<string, Object> @params = new Dictionary<string, Object>();
    }
}
