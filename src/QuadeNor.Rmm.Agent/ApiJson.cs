using System.Text.Json;

namespace QuadeNor.Rmm.Agent;

/// <summary>The server API's JSON: System.Text.Json's web defaults (README.md, "The server API").</summary>
public static class ApiJson
{
    public static JsonSerializerOptions Options => JsonSerializerOptions.Web;
}
