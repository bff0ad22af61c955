/*
 * STAND-IN server (see Program.cs). A refusal any handler can throw; the middleware below turns it
 * into problem details whose detail (or validation errors) the launcher shows as the message.
 */
namespace TaltaTia.Server;

public sealed class ApiError(int status, string detail, IDictionary<string, string[]>? errors = null) : Exception(detail)
{
    public int Status { get; } = status;
    public IDictionary<string, string[]>? Errors { get; } = errors;

    /// <summary>A 400 with one validation error; the launcher shows the message itself.</summary>
    public static ApiError Invalid(string field, string message) => new(400, message, new Dictionary<string, string[]> { [field] = [message] });

    public static async Task Handle(HttpContext http, RequestDelegate next)
    {
        try
        {
            await next(http);
        }
        catch (ApiError e) when (!http.Response.HasStarted)
        {
            var result = e.Errors is null
                ? Results.Problem(detail: e.Message, statusCode: e.Status)
                : Results.ValidationProblem(e.Errors, detail: e.Message, statusCode: e.Status);
            await result.ExecuteAsync(http);
        }
    }
}
