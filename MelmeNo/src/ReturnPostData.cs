/*
 * The reply envelope the engine parses: a non-null error marks failure, otherwise result carries
 * the payload.
 */
using JSON;
namespace MelmeNo
{
    public class ReturnPostData<T>
    {
        public string jsonrpc; // 2.0
        public string id; // 1
        public ErrorData error;
        public T result;
        public string path;
        public string showMin;
    }
}
