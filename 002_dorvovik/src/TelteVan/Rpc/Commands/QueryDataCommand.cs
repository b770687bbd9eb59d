/*
 * Payload of the query-data RPC command: a start and end time, a command string, and a result
 * bucket name and key, nested under parameters with non-null defaults.
 */
namespace dorvovik.TelteVan.Rpc.Commands;

public class QueryDataCommand : RpcCommand
{
    public class QueryDataParameters
    {
        public int start_time { get; set; }
        public int end_time { get; set; }
        public string command { get; set; } = string.Empty;
        public string result_bucket_name { get; set; } = string.Empty;
        public string result_key { get; set; } = string.Empty;
    }

    public QueryDataParameters parameters { get; set; } = new QueryDataParameters();
}
