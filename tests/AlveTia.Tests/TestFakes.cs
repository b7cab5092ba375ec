using System.Net;
using System.Text;
using AlveTia.Core.Interfaces;

namespace AlveTia.Tests;

/// <summary>Reports progress on the caller's thread, so a test sees every report at once.</summary>
public sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

/// <summary>Stands in for DPAPI, which is absent here: a reversible marking, never plain text.</summary>
public sealed class ReversibleProtector : ISecretProtector
{
    public string Protect(string plainText)
        => string.IsNullOrEmpty(plainText) ? string.Empty : "test:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

    public string Unprotect(string protectedText)
        => protectedText.StartsWith("test:", StringComparison.Ordinal)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(protectedText[5..]))
            : string.Empty;
}

/// <summary>
/// Answers HTTP requests from canned payloads in each server's format, chosen by a part of the
/// URL, so no test reaches an outside server; unknown URLs answer 404. Every request is recorded.
/// </summary>
public sealed class FakeHttp : HttpMessageHandler, IHttpClientFactory
{
    private readonly List<(string UrlPart, HttpStatusCode Status, string Body)> _answers = [];

    public List<Uri> Requests { get; } = [];

    public FakeHttp Answer(string urlPart, string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _answers.Insert(0, (urlPart, status, body));
        return this;
    }

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        var answer = _answers.FirstOrDefault(item => request.RequestUri!.ToString().Contains(item.UrlPart, StringComparison.Ordinal));
        return Task.FromResult(answer.UrlPart is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(answer.Status) { Content = new StringContent(answer.Body, Encoding.UTF8) });
    }
}
