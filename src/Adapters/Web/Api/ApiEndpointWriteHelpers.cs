/*
 * Wraps either a success value or an error description in a JSON envelope, encodes it as UTF-8 and
 * writes it through HttpResponseWriter with a JSON content type. Both methods follow the same
 * serialize, encode and write path and differ only in the envelope they build.
 */
using System.Text.Json.Nodes;
using RhinoBanana.Domain.Contracts.Generated;

namespace RhinoBanana.Adapters.Web.Api;

internal static class ApiEndpointWriteHelpers
{
    internal static Task WriteJsonDataEnvelopeAsync<T>(
        Stream stream,
        int status,
        string reason,
        T data)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(
            new ApiOkEnvelope<T>
            {
                Data = data,
            });
        var body = System.Text.Encoding.UTF8.GetBytes(json);
        return HttpResponseWriter.WriteResponseAsync(
            stream,
            status,
            reason,
            body,
            "application/json; charset=utf-8");
    }

    internal static Task WriteJsonErrorEnvelopeAsync(
        Stream stream,
        int status,
        string reason,
        string code,
        string message,
        object? details = null)
    {
        var envelope = new ApiErrorEnvelope
        {
            Error = new ApiError
            {
                Code = string.IsNullOrWhiteSpace(code) ? "request_failed" : code.Trim(),
                Message = string.IsNullOrWhiteSpace(message) ? "Request failed." : message.Trim(),
                Details = details is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(details),
            },
        };

        var json = System.Text.Json.JsonSerializer.Serialize(envelope);
        var body = System.Text.Encoding.UTF8.GetBytes(json);
        return HttpResponseWriter.WriteResponseAsync(
            stream,
            status,
            reason,
            body,
            "application/json; charset=utf-8");
    }
}
