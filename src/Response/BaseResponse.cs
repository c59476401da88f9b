/*
 * Generic JSON response envelope whose properties serialize under the short names status, msg, ext
 * and model through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace BrabeRio.ApiAuthorization.Response;

public class BaseResponse<T>
{
    [JsonProperty("status")]
    public int Status { get; set; }

    [JsonProperty("msg")]
    public string Msg { get; set; }

    [JsonProperty("ext")]
    public object Extention { get; set; }

    [JsonProperty("model")]
    public T Model { get; set; }
}
