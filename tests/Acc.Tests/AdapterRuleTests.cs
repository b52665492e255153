/*
 * Checks the adapter's rules without a server: compound ids and version urns, deciding existence
 * from batch-get replies, reading rate-limit settings per service surface, paging custom attribute
 * definitions, and two HTTP pipeline handlers. The paging test drives CustomAttributeService
 * through a DispatchProxy client, and the handler tests run short pipelines that end in Answer,
 * which makes up the response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.CustomAttributes;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Acc.Client.Entities.Requests;
using Autodesk.Http;
using Autodesk.Http.Pipeline;
using Connectivity.Connector.DataAdapter.Acc;
using Connectivity.Connector.DataAdapter.Acc.Services;
using Connectivity.Connector.DataAdapter.Acc.Utils;
using Microsoft.Extensions.Configuration;

namespace Acc.Tests;

public class AdapterRuleTests
{
    [Fact]
    public void Compound_ids_build_and_parse_and_version_numbers_are_read_from_urns()
    {
        // Only the first bar splits an id, so a urn that itself holds a bar survives a build and
        // parse round trip.
        Assert.Equal("p1|urn:a|b", AccUrnHelper.BuildFileId("p1", "urn:a|b"));
        Assert.Equal(("p1", "urn:a|b"), AccUrnHelper.ParseFolderId("p1|urn:a|b"));
        // Each malformed id throws ArgumentException naming what is wrong: no bar, an empty
        // project part or an empty urn part.
        Assert.Contains("missing '|' separator", Assert.Throws<ArgumentException>(() => AccUrnHelper.ParseFileId("p1")).Message);
        Assert.Contains("projectId segment is empty", Assert.Throws<ArgumentException>(() => AccUrnHelper.ParseVersionId("|urn")).Message);
        Assert.Contains("versionUrn segment is empty", Assert.Throws<ArgumentException>(() => AccUrnHelper.ParseVersionId("p1|")).Message);
        Assert.Throws<ArgumentException>(() => AccUrnHelper.BuildFolderId("p1", ""));

        // A dm.lineage urn maps to the fs.file:vf form with the version appended; version 0 or a
        // urn of another kind gives null.
        Assert.Equal("urn:adsk.wipprod:fs.file:vf.ABC?version=3", AccUrnHelper.BuildVersionUrnFromLineageUrn("urn:adsk.wipprod:dm.lineage:ABC", 3));
        Assert.Null(AccUrnHelper.BuildVersionUrnFromLineageUrn("urn:adsk.wipprod:dm.lineage:ABC", 0));
        Assert.Null(AccUrnHelper.BuildVersionUrnFromLineageUrn("urn:other:ABC", 1));
        // The number is read after version= up to the next &, so 12 here; a sign, zero or no
        // version parameter makes the read fail.
        Assert.True(AccUrnHelper.TryGetVersionNumberFromVersionUrn("urn:x?version=12&y=1", out var number));
        Assert.Equal(12, number);
        Assert.False(AccUrnHelper.TryGetVersionNumberFromVersionUrn("urn:x?version=+3", out _));
        Assert.False(AccUrnHelper.TryGetVersionNumberFromVersionUrn("urn:x?version=0", out _));
        Assert.False(AccUrnHelper.TryGetVersionNumberFromVersionUrn("urn:x", out _));
    }

    [Fact]
    public void Batch_get_existence_is_decided_from_results_and_errors()
    {
        AccBatchGetError Error(string code) => new() { Urn = "u", Code = code, Title = "T", Detail = "D" };

        // A urn present in the results exists whatever errors came with it; when it is absent and
        // the only error is ERR_RESOURCE_NOT_EXIST, it does not exist.
        Assert.True(AccBatchGetExistenceHelper.Evaluate("u", ["u"], [Error("OTHER")], r => r));
        Assert.False(AccBatchGetExistenceHelper.Evaluate("u", ["v"], [Error("ERR_RESOURCE_NOT_EXIST")], r => r));
        // Any other error, even beside a not-exist error, becomes an InvalidOperationException
        // built from its code, title and detail, and a reply with neither results nor errors
        // throws too.
        Assert.Equal("Forma batch-get failed for 'u': OTHER - T: D", Assert.Throws<InvalidOperationException>(() =>
            AccBatchGetExistenceHelper.Evaluate("u", Array.Empty<string>(), [Error("ERR_RESOURCE_NOT_EXIST"), Error("OTHER")], r => r)).Message);
        Assert.Contains("no result and no error", Assert.Throws<InvalidOperationException>(() =>
            AccBatchGetExistenceHelper.Evaluate("u", Array.Empty<string>(), Array.Empty<AccBatchGetError>(), r => r)).Message);
    }

    [Fact]
    public void Surface_limits_take_defaults_then_valid_settings_only()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AccSettings:DataManagement:MaxParallelization"] = "6",
            ["AccSettings:Oss:MaxParallelization"] = "0",
            ["AccSettings:Oss:MaxQueuingActions"] = "-1",
            ["AccSettings:Oss:Retry:MaxRetryAttempts"] = "0",
            ["AccSettings:Oss:Retry:RespectRetryAfterHeader"] = "FALSE",
            ["AccSettings:Oss:Retry:InitialDelaySeconds"] = "1.5",
            ["AccSettings:Oss:Retry:MaxDelaySeconds"] = "-2",
            ["AccSettings:Oss:Retry:BackoffMultiplier"] = "fast"
        }).Build().GetSection("AccSettings");
        var options = new Options();

        // ApplySurfaces fills each surface with its defaults and then takes a setting only when it
        // parses and is in range.
        AccRateLimitConfiguration.ApplySurfaces(settings, options);

        // AccDocs has no settings here and keeps all of its defaults.
        Assert.Equal((3, 12000, 3), (options.AccDocs.MaxParallelization, options.AccDocs.MaxQueuingActions, options.AccDocs.Retry.MaxRetryAttempts));
        Assert.Equal((6, 12000), (options.DataManagement.MaxParallelization, options.DataManagement.MaxQueuingActions));
        var oss = options.Oss;
        // For Oss, parallelization 0 and queue -1 are rejected in favour of 8 and 6000, while 0
        // retries is accepted and FALSE parses regardless of case.
        Assert.Equal((8, 6000, 0, false), (oss.MaxParallelization, oss.MaxQueuingActions, oss.Retry.MaxRetryAttempts, oss.Retry.RespectRetryAfterHeader));
        // 1.5 is taken, while -2 and the unparsable fast fall back to 60 and 2.
        Assert.Equal((1.5, 60.0, 2.0), (oss.Retry.InitialDelaySeconds, oss.Retry.MaxDelaySeconds, oss.Retry.BackoffMultiplier));
    }

    [Fact]
    public async Task Definition_paging_stops_at_an_empty_page_short_of_the_reported_total()
    {
        var client = DispatchProxy.Create<IClient, DefinitionPages>();

        // With a limit of 2 the pages hold d0 and d1, then d2; later pages are empty while
        // TotalResults still says 4, so the service must stop on an empty page instead of paging
        // toward the total.
        var definitions = await new CustomAttributeService(client, new ListLoggerProvider()).GetCustomAttributeDefinitionsAsync("p", "f", 2);

        Assert.Equal(["d0", "d1", "d2"], definitions.Select(d => d.Name));
    }

    /// <summary>A service holding three definitions that reports four.</summary>
    public class DefinitionPages : DispatchProxy
    {
        private int _calls;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call on the proxy is treated as a definitions request, so the service may use
            // no other IClient method here.
            var request = (GetCustomAttributeDefinitionsRequest)args![0]!;
            // The call cap turns a paging loop that never ends into a test failure instead of a
            // hang.
            Assert.True(++_calls < 10);
            return Task.FromResult(new GetCustomAttributeDefinitionsResponse
            {
                Pagination = new PaginationInfo { TotalResults = 4 },
                Results = Enumerable.Range(request.Offset!.Value, Math.Clamp(3 - request.Offset.Value, 0, request.Limit!.Value))
                    .Select(i => new CustomAttributeDefinition { Name = $"d{i}" }).ToList()
            });
        }
    }

    private sealed class Context(string requestName) : IRestClientContext
    {
        public RequestContext RequestContext { get; } = new() { RequestName = requestName, HttpRequest = new HttpRequestMessage(HttpMethod.Get, "https://127.0.0.1/dm/v3/x") };
        public ResponseContext ResponseContext { get; } = new();
        public RestClientOptions Options { get; } = new();
    }

    /// <summary>The last step: answers with the given status once released.</summary>
    private sealed class Answer(HttpStatusCode status, Task? release = null) : RestClientPipelineDelegatingHandler
    {
        public override async Task InvokeAsync(IRestClientContext context, CancellationToken cancellationToken)
        {
            // Awaiting the release task lets a test keep this request in flight.
            await (release ?? Task.CompletedTask);
            // Every response carries a 30-second Retry-After, even a 200, so only the status
            // decides whether a warning is logged.
            context.ResponseContext.HttpResponse = new HttpResponseMessage(status) { Headers = { RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(30)) } };
        }
    }

    [Fact]
    public async Task The_429_handler_warns_only_for_a_final_429()
    {
        var logs = new ListLoggerProvider();
        var logger = logs.CreateLogger("429");

        // Both runs share one logger: the 429 run should log one warning and the 200 run nothing.
        await new RestClientPipelineBuilder([new AccAps429ResponseLoggingHandler(logger), new Answer(HttpStatusCode.TooManyRequests)]).Build().InvokeAsync(new Context("BatchGetFolders"), default);
        await new RestClientPipelineBuilder([new AccAps429ResponseLoggingHandler(logger), new Answer(HttpStatusCode.OK)]).Build().InvokeAsync(new Context("BatchGetFolders"), default);

        var warning = Assert.Single(logs.Entries);
        Assert.Equal("ACC APS returned HTTP 429. Surface=AccDocs, RequestName=BatchGetFolders, RequestUri=https://127.0.0.1/dm/v3/x, RetryAfter=30s", warning.Message);
    }

    [Fact]
    public async Task The_bulkhead_handler_turns_a_full_queue_per_request_name_into_an_http_error()
    {
        var release = new TaskCompletionSource();
        // The bulkhead is placed after RequestInfoHandler, so it runs between that handler and
        // Answer; with the limits given here one call of a name in flight leaves no room for
        // another.
        var pipeline = new RestClientPipelineBuilder([new RequestInfoHandler(), new Answer(HttpStatusCode.OK, release.Task)])
            .AddHandlerAfter<RequestInfoHandler>(new AccFluentBulkheadHandler(1, 0)).Build();

        // The first call is left unawaited so that it holds its place until release is set.
        var first = pipeline.InvokeAsync(new Context("BatchGetFolders"), default);
        // A second BatchGetFolders call fails at once while the first waits, but BatchGetDocuments
        // is admitted, so the limits are kept per request name.
        var full = await Assert.ThrowsAsync<HttpRequestException>(() => pipeline.InvokeAsync(new Context("BatchGetFolders"), default));
        var other = pipeline.InvokeAsync(new Context("BatchGetDocuments"), default);
        // Releasing the held answer lets both admitted calls finish before the message is checked.
        release.SetResult();
        await Task.WhenAll(first, other);

        Assert.Equal("Request queue is full ServiceUnavailable", full.Message);
    }
}
