/*
 * Declares the error and download types used with the API. ApiException carries an optional HTTP
 * status. Its two-factor subtype always uses 401 with a fixed prompt. BuildFileDownload bundles a
 * resumable body with the response it came from.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>Thrown for any non-success API response.</summary>
public class ApiException : Exception
{
    public ApiException(string message, HttpStatusCode? status = null, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
    }

    public HttpStatusCode? Status { get; }
}

/// <summary>
/// A 401 meaning the password was right but the account has two-factor on and no code was given.
/// </summary>
public sealed class TwoFactorRequiredException : ApiException
{
    public TwoFactorRequiredException()
        : base("Enter the code from your authenticator app.", HttpStatusCode.Unauthorized)
    {
    }
}

/// <summary>
/// Partial file bodies for resuming a build download. StartOffset is the byte the server started from.
/// </summary>
public sealed record BuildFileDownload(Stream Content, long StartOffset, HttpResponseMessage Response) : IDisposable
{
    /// <summary>
    /// Releases the content stream first, then the response it belongs to, so a single Dispose
    /// frees both.
    /// </summary>
    public void Dispose()
    {
        Content.Dispose();
        Response.Dispose();
    }
}
