/*
 * Sends one HTTP request built from command parameters and reports the response as a record.
 * ExecuteAsync validates the URL, appends query pairs and creates a handler and client for this
 * call only. It then builds the body, the headers and the authentication in that order: headers
 * come after the body so that Content-Type can reach the content headers, and authentication comes
 * last so that a Basic or Bearer value replaces an Authorization header given through --headers.
 * The response is either streamed to a file or read as text, then packed into a record. Without
 * --output, a failed status throws.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Galnenex.Agent.Core.Interfaces;
using Galnenex.Agent.Core.Models;
using Galnenex.Agent.Execution.Context;
using Galnenex.Agent.Execution.Engine;
using Galnenex.Agent.Execution.Variables;

namespace Galnenex.Agent.Execution.Commands;

/// <summary>restapi — calls an HTTP(S) endpoint and reports the response.</summary>
/// <remarks>
/// The <c>--output</c> varible receives a record with <c>StatusCode</c> (Number),
/// <c>IsSuccess</c> (Boolean), <c>Body</c> (Text), <c>Json</c> (the parsed body, or
/// Empty when it is not JSON), <c>File</c> (Text, set with <c>--saveto</c>),
/// <c>ContentType</c> (Text), <c>ElapsedMs</c> (Number) and <c>Headers</c> (a record
/// holding the response headers). Without <c>--output</c> a non-success status code
/// fails the automation. The request body is sent with the <c>bodytype</c> of
/// json (the default), formdata, urlencoded, xml or text.
/// </remarks>
public sealed class RestApiExecutor : ICommandExecutor
{
    /// <summary>
    /// The optional credential source passed to Credentials.ResolveAsync; it may be null.
    /// </summary>
    private readonly ICredentialProvider? _credentials;

    public RestApiExecutor(ICredentialProvider? credentials = null) => _credentials = credentials;

    public string CommandType => "restapi";

    public async Task ExecuteAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // The action, upper-cased, becomes the HTTP verb, so any verb name is accepted.
        var method = new HttpMethod(command.Required("action").ToUpperInvariant());
        var urlText = command.Text(context, "url")!;
        if (!Uri.TryCreate(urlText, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new DslRuntimeException("--url must be an absolute http(s) URL, got '" + urlText + "'");
        }
        uri = WithQuery(uri, command, context);

        // The handler and client live for this call only and are disposed when the method returns.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = command.Bool(context, "followredirects", true)
        };
        if (command.Bool(context, "ignoresslerrors"))
        {
            handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
        }

        // The timeout is given in seconds and defaults to 30.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds((double)command.Number(context, "timeout", 30)!) };
        using var request = new HttpRequestMessage(method, uri) { Content = await BuildContentAsync(command, context, cancellationToken) };
        ApplyHeaders(request, command, context);
        await ApplyAuthAsync(request, command, context, cancellationToken);

        // Resolved before sending because it picks the completion mode: reading only the headers
        // lets the body stream to the file without being buffered first.
        var saveTo = command.Param("saveto") is null ? null : FileSystem.FullPath(command, context, "saveto");
        var stopwatch = Stopwatch.StartNew();
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, saveTo is null
                ? HttpCompletionOption.ResponseContentRead
                : HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as TaskCanceledException; the filter separates it
            // from cancellation by the caller, which propagates unchanged.
            throw new DslRuntimeException($"{method} {uri.GetLeftPart(UriPartial.Path)} timed out after {client.Timeout.TotalSeconds:0.##}s");
        }

        using (response)
        {
            // Only a successful response is written to the file; an error response with --saveto
            // is read into Body instead, so its text is still reported.
            var saved = saveTo is not null && response.IsSuccessStatusCode;
            var body = string.Empty;
            if (saved)
            {
                FileSystem.EnsureParent(saveTo);
                // File.Create overwrites any existing file at that path.
                await using var file = File.Create(saveTo!);
                await response.Content.CopyToAsync(file, cancellationToken);
            }
            else
            {
                body = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            // ElapsedMs includes the body download or file copy, not only the time to the headers.
            stopwatch.Stop();

            var output = ValueConverter.NewRecord();
            output["StatusCode"] = (decimal)response.StatusCode;
            output["IsSuccess"] = response.IsSuccessStatusCode;
            output["Body"] = body;   
            // Json and File exclude each other: a saved response has File set and an empty Body,
            // otherwise Body and Json come from the text.
            output["Json"] = saved ? null : JsonData.TryParse(body);
            output["File"] = saved ? saveTo : null;
            output["ContentType"] = response.Content.Headers.ContentType?.MediaType;
            output["ElapsedMs"] = (decimal)stopwatch.ElapsedMilliseconds;

            var headers = ValueConverter.NewRecord();
            // Response and content headers are merged; several values for one name are joined with
            // ", ", and a name present in both collections keeps the content header's value.
            foreach (var (key, values) in response.Headers.Concat(response.Content.Headers))
            {
                headers[key] = string.Join(", ", values);
            }
            output["Headers"] = headers;

            // With --output a failed status does not throw; the script has to check IsSuccess
            // itself.
            if (command.Param("output") is not null)
            {
                Web.SetOutput(command, context, output);
            }
            else if (!response.IsSuccessStatusCode)
            {
                throw new DslRuntimeException($"{method} {uri.GetLeftPart(UriPartial.Path)} returned {(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }
    }

    private static async Task<HttpContent?> BuildContentAsync(CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        var bodyType = command.Text(context, "bodytype", "json")!.ToLowerInvariant();
        // The body is evaluated only when --body is present; otherwise it is null and no content
        // is sent, except for formdata.
        var body = command.Param("body") is null ? null : command.Value(context, "body");

        switch (bodyType)
        {
            case "json":
                // A string is sent as-is, taken to be JSON already; any other value is serialized,
                // so a record {a: 1} is sent as {"a":1}.
                return body is null ? null
                    : new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            case "text":
                return body is null ? null : new StringContent(ValueConverter.ToText(body), Encoding.UTF8, "text/plain");

            case "xml":
                return body is null ? null : new StringContent(ValueConverter.ToText(body), Encoding.UTF8, "application/xml");

            case "urlencoded":
                // A record becomes name=value form pairs with values through ToText; any other
                // body is sent as raw text labelled as urlencoded.
                if (body is IDictionary<string, object?> pairs)
                {
                    return new FormUrlEncodedContent(pairs.Select(static pair => KeyValuePair.Create(pair.Key, ValueConverter.ToText(pair.Value))));
                }
                return body is null ? null : new StringContent(ValueConverter.ToText(body), Encoding.UTF8, "application/x-www-form-urlencoded");

            case "formdata":
                // Formdata always returns a multipart body, even with no fields and no file.
                var form = new MultipartFormDataContent();
                if (body is IDictionary<string, object?> fields)
                {
                    foreach (var (key, value) in fields)
                    {
                        form.Add(new StringContent(ValueConverter.ToText(value)), key);
                    }
                }
                if (command.Param("file") is not null)
                {
                    // Resolved with Path.GetFullPath, so a relative path is taken from the
                    // process's current directory.
                    var path = Path.GetFullPath(command.Text(context, "file")!);
                    if (!File.Exists(path))
                    {
                        throw new DslRuntimeException("File not found: " + path);
                    }
                    // The whole file is read into memory and sent as a part named "file" under its
                    // own file name.
                    var part = new ByteArrayContent(await File.ReadAllBytesAsync(path, cancellationToken));
                    part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    form.Add(part, "file", Path.GetFileName(path));
                }
                return form;

            default:
                throw new DslRuntimeException("Unknown --bodytype '" + bodyType + "'");
        }
    }

    /// <summary>
    /// Appends --query pairs to the URL. Splitting on commas happens before interpolation, so an
    /// interpolated value may itself contain commas.
    /// </summary>
    private static Uri WithQuery(Uri uri, CommandNode command, TaskExecutionContext context)
    {
        var raw = command.Param("query");
        if (raw is null)
        {
            return uri;
        }
        IEnumerable<string> pairs = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pair =>
            {
                var equals = pair.IndexOf('=');
                // Rejects an entry without '=' or with an empty name; an empty value is allowed.
                if (equals <= 0)
                {
                    throw new DslRuntimeException("--query entry '" + pair + "' must look like name=value");
                }
                var name = Uri.EscapeDataString(pair[..equals].Trim());
                // The name and value are escaped separately; for example, q=a b becomes q=a%20b.
                var value = Uri.EscapeDataString(context.Interpolate(pair[(equals + 1)..].Trim()));
                return name + "=" + value;
            });

        var builder = new UriBuilder(uri);
        // UriBuilder.Query returns the leading '?', so it is trimmed to avoid doubling it. For
        // example, ?x=1 plus q=a gives x=1&q=a.
        var existing = builder.Query.TrimStart('?');
        builder.Query = string.Join("&", existing.Length > 0 ? pairs.Prepend(existing) : pairs);
        return builder.Uri;
    }

    /// <summary>
    /// Reads --headers in the same Name=Value, comma-separated form as --query, interpolating only
    /// the values.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage request, CommandNode command, TaskExecutionContext context)
    {
        var raw = command.Param("headers");
        if (raw is null)
        {
            return;
        }
        foreach (var pair in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                throw new DslRuntimeException("--headers entry '" + pair + "' must look like Name=Value");
            }
            var name = pair[..equals].Trim();
            var value = context.Interpolate(pair[(equals + 1)..].Trim());
            // Content-Type belongs to the content headers and is dropped when the request has no
            // body.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                if (request.Content is not null)
                {
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
                }
                continue;
            }
            // A name rejected for request headers is tried on the content headers, for example
            // Content-Language; without content it is skipped.
            if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                request.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }

    private async Task ApplyAuthAsync(HttpRequestMessage request, CommandNode command, TaskExecutionContext context, CancellationToken cancellationToken)
    {
        if (command.Param("authtype") is null)
        {
            return;
        }
        // An auth type without a credential is an error rather than a request sent without
        // authentication.
        if (command.Param("credential") is null)
        {
            throw new DslRuntimeException("--authtype needs --credential");
        }
        var secret = await Credentials.ResolveAsync(command.Value(context, "credential"), _credentials, cancellationToken);
        // The password is added to context.Secrets before it is used; an empty password is not
        // added.
        if (secret.Password.Length > 0)
        {
            context.Secrets.Add(secret.Password);
        }

        switch (command.Text(context, "authtype")!.ToLowerInvariant())
        {
            case "basic":
                // UTF-8 bytes of username:password in Base64, so user a with password b gives
                // YTpi; the encoded form is also added to context.Secrets.
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(secret.Username + ":" + secret.Password));
                context.Secrets.Add(encoded);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encoded);
                break;
            case "bearer":
                // The password is used as the token and the username is ignored.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret.Password);
                break;
            case "apikey":
                // The header name comes from --apikey and defaults to X-API-Key; its value is the
                // password.
                request.Headers.TryAddWithoutValidation(command.Text(context, "apikey", "X-API-Key")!, secret.Password);
                break;
            default:
                throw new DslRuntimeException("Unknown --authtype '" + command.Param("authtype") + "'");
        }
    }
}
