/*
 * An exception that carries the called function's name, the HTTP status, and optional code,
 * details and hint fields alongside the message and any inner exception.
 */
using System.Net;

namespace pridevio.Services;

public sealed class SupabaseRpcException : Exception
{
    public SupabaseRpcException(
        string functionName,
        HttpStatusCode statusCode,
        string message,
        string? code = null,
        string? details = null,
        string? hint = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        FunctionName = functionName;
        StatusCode = statusCode;
        SupabaseCode = code;
        Details = details;
        Hint = hint;
    }

    public string FunctionName { get; }
    public HttpStatusCode StatusCode { get; }
    public string? SupabaseCode { get; }
    public string? Details { get; }
    public string? Hint { get; }

    /// <summary>
    /// Builds a tag from the numeric status, for example 404 becomes "http_404".
    /// </summary>
    public string StatusCodeTag => $"http_{(int)StatusCode}";
}
