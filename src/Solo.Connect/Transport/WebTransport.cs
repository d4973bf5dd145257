/*
 * HTTP transport. Send posts the package stream as multipart form data to "send", resolved against
 * Host, with the package id in two headers and the business process id and connector name in
 * headers when present. Receive reads a multipart request body, joins the bytes of every section
 * into one memory stream and passes it to the package handler. GetRequestBoundary checks the
 * boundary taken from Content-Type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Solo.Connect.Transport;

public class WebTransport<TConnector> : ITransport<TConnector> where TConnector : Connector
{
    /// <summary>
    /// Used only to get the default multipart boundary length limit.
    /// </summary>
    private readonly FormOptions _defaultFormOptions = new();
    private readonly PackageHandler<TConnector> _packageHandler;
    private readonly WebTransportOptions<TConnector> _options;
    private readonly HttpClient _httpClient;

    public async Task Send(Package package, Stream packageStream)
    {
        var requestContent = new MultipartFormDataContent();
        var fileStreamContent = new StreamContent(packageStream);
        
        // "N" gives 32 hex digits with no hyphens. This one value is used as the form file name
        // and as both the PackageId and MailBox headers.
        var fileName = package.Id.ToString("N");
        
        requestContent.Add(fileStreamContent, "FileStream", fileName);
        
        var requestUrl = new Uri(new Uri(_options.Host), "send");
        
        var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
        
        request.Headers.Add("PackageId", fileName);

        if (package.BusinessProcessId is {} businessProcessId)
        {
            request.Headers.Add("BusinessProcessId", businessProcessId.ToString("D"));
        }
        
        request.Headers.Add("MailBox", fileName);
        
        if (string.IsNullOrWhiteSpace(_options.ConnectorName) == false)
        {
            request.Headers.Add("ConnectorName", _options.ConnectorName);
        }
        
        request.Content = requestContent;

        // The call completes once the response headers arrive, and the body is never read.
        // EnsureSuccessStatusCode throws HttpRequestException for a status outside 2xx.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
    }

    internal async Task Receive(HttpContext httpContext, CancellationToken ct)
    {
        var mediaTypeHeaderValue = MediaTypeHeaderValue.Parse(httpContext.Request.ContentType);
        var boundary = GetRequestBoundary(mediaTypeHeaderValue, _defaultFormOptions.MultipartBoundaryLengthLimit);
        var multipartReader = new MultipartReader(boundary, httpContext.Request.Body);

        var section = await multipartReader.ReadNextSectionAsync(ct);

        var stream = new MemoryStream();
        // All sections are joined in order into one stream, so the handler sees a single package
        // only when the request carries a single part.
        while (section is not null)
        {
            const int chunkSize = 1024;
            var       buffer    = new byte[chunkSize];
            var       bytesRead = 0;

            do
            {
                // The loop ends when ReadAsync returns 0. The final zero-length Write adds
                // nothing.
                bytesRead = await section.Body.ReadAsync(buffer, 0, buffer.Length, ct);
                stream.Write(buffer, 0, bytesRead);
            } while (bytesRead > 0);

            section = await multipartReader.ReadNextSectionAsync(ct);
        }

        // A request with no sections, or with only empty ones, is rejected.
        if (stream.Length == 0)
        {
            throw new InvalidOperationException();
        }
        
        // Rewound because the writes above left the position at the end, and the handler reads
        // from the current position.
        stream.Seek(0, SeekOrigin.Begin);

        await _packageHandler.Handle(stream, ct);
    }

    /// <summary>
    /// Move to RequestHelpers from Microsoft.AspNetCore.Http.Features package /internal folder
    /// </summary>
    private static string GetRequestBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
    {
        // Surrounding quotes are removed, so a boundary sent as "abc" in quotes becomes abc.
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;

        if (string.IsNullOrWhiteSpace(boundary))
        {
            throw new InvalidDataException("Missing content-type boundary.");
        }

        if (boundary.Length > lengthLimit)
        {
            throw new InvalidDataException(
                $"Multipart boundary length limit {lengthLimit} exceeded.");
        }

        return boundary;
    }

    public WebTransport(WebTransportOptions<TConnector> transportOptions, HttpClient httpClient, PackageHandler<TConnector> packageHandler)
    {
        _options = transportOptions;
        _httpClient = httpClient;
        _packageHandler = packageHandler;
    }
}
