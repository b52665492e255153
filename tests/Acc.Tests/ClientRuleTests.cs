/*
 * Unit tests for client rules that need no server: converting custom attribute values by
 * definition type, splitting storage URNs into bucket and object key, turning error responses into
 * exceptions, mapping retry settings onto client defaults, recognising a full concurrency gate,
 * and how the gate logs rejections. Each test builds its inputs directly and calls the static
 * helper or marshaller.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using Autodesk.Acc.Client;
using Autodesk.Acc.Client.Entities.Objects;
using Autodesk.Forge.Core;
using Autodesk.Http.DevPortal;
using Polly.Bulkhead;

namespace Acc.Tests;

public class ClientRuleTests
{
    [Fact]
    public void Attribute_values_convert_by_definition_type()
    {
        // The type is matched without regard to case, since "Array" behaves like "array" in the
        // test that calls the server.
        var date = new CustomAttributeDefinition { Name = "Due", Type = "date" };
        var list = new CustomAttributeDefinition { Name = "Status", Type = "Array", ArrayValues = ["Open", "Closed"] };
        var text = new CustomAttributeDefinition { Name = "Note", Type = "string" };

        Assert.Equal("2027-01-02T03:04:05.000Z", CustomAttributeExtensions.ConvertToAttributeValue(new DateTime(2027, 1, 2, 3, 4, 5, DateTimeKind.Utc), date));
        // A date-only string with a Z suffix converts to midnight UTC in the same millisecond
        // format as a DateTime.
        Assert.Equal("2027-01-02T00:00:00.000Z", CustomAttributeExtensions.ConvertToAttributeValue("2027-01-02Z", date));
        // List values are matched to an allowed option ignoring case and returned in the option's
        // own spelling.
        Assert.Equal("Closed", CustomAttributeExtensions.ConvertToAttributeValue("CLOSED", list));
        // A string-typed attribute takes a non-string value as its text, 2.5 becoming "2.5".
        Assert.Equal("2.5", CustomAttributeExtensions.ConvertToAttributeValue(2.5, text));
        // Blank text and null both convert to null instead of failing, even for date and list
        // types.
        Assert.Null(CustomAttributeExtensions.ConvertToAttributeValue("  ", date));
        Assert.Null(CustomAttributeExtensions.ConvertToAttributeValue(null, list));

        Assert.Equal("Cannot convert value 'soon' to date for attribute 'Due'.",
            Assert.Throws<InvalidOperationException>(() => CustomAttributeExtensions.ConvertToAttributeValue("soon", date)).Message);
        Assert.Equal("Value 'Lost' is not a valid option for attribute 'Status'. Allowed values: Open, Closed.",
            Assert.Throws<InvalidOperationException>(() => CustomAttributeExtensions.ConvertToAttributeValue("Lost", list)).Message);
        // With an empty option list, the error message names the allowed values as "(none)".
        Assert.EndsWith("Allowed values: (none).", Assert.Throws<InvalidOperationException>(() =>
            CustomAttributeExtensions.ConvertToAttributeValue("x", new CustomAttributeDefinition { Name = "Empty", Type = "array", ArrayValues = [] })).Message);
    }

    /// <summary>
    /// Everything after the prefix up to the first slash is the bucket and the rest is the object
    /// key, which can hold more slashes or be empty. An empty bucket, a missing slash or a prefix
    /// in other casing yields null for both, so the prefix is compared with case.
    /// </summary>
    [Theory]
    [InlineData("urn:adsk.objects:os.object:bucket/dir/file.rvt", "bucket", "dir/file.rvt")]
    [InlineData("urn:adsk.objects:os.object:bucket/", "bucket", "")]
    [InlineData("urn:adsk.objects:os.object:/file.rvt", null, null)]
    [InlineData("urn:adsk.objects:os.object:bucket", null, null)]
    [InlineData("URN:adsk.objects:os.object:bucket/file.rvt", null, null)]
    public void Storage_urns_split_at_the_first_slash_after_the_prefix(string urn, string? bucket, string? objectKey)
    {
        var info = StorageInfo.FromUrn(urn);

        Assert.Equal((bucket, objectKey), (info.BucketKey, info.ObjectKey));
    }

    /// <summary>
    /// Builds a response with the given status and body, lets the caller add headers, and passes it
    /// to the marshaller, so each assertion sees the exception a real failed call would raise.
    /// </summary>
    private static Task<Autodesk.Http.Fluent.Implementation.FluentRestException> Marshal(HttpStatusCode status, string body, Action<HttpResponseMessage>? headers = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        headers?.Invoke(response);
        return new AccExceptionMarshaller().GetException(response);
    }

    [Fact]
    public async Task Error_bodies_are_read_in_each_known_shape()
    {
        // A body of only whitespace counts as no body.
        Assert.Equal("Forma API error: HTTP 500 with no response body", (await Marshal(HttpStatusCode.InternalServerError, " ")).Message);
        // The flat shape reads code, title and detail, and appends developerMessage with its line
        // break turned into a space.
        var flat = (AccException)await Marshal(HttpStatusCode.BadRequest, """{"code":"C1","title":"Bad","detail":"D1","developerMessage":"line1\nline2"}""");
        Assert.Equal(("Forma API error: Bad (code=C1, detail=D1, HTTP 400) developerMessage=line1 line2", "C1", "D1"), (flat.Message, flat.ErrorCode, flat.Detail));
        // In the errors-array shape only the first entry is used; the second is dropped.
        Assert.Equal("Forma API error: Gone (code=C2, detail=D2, HTTP 404)",
            (await Marshal(HttpStatusCode.NotFound, """{"errors":[{"code":"C2","title":"Gone","detail":"D2"},{"title":"dropped"}]}""")).Message);
        // A 429 is marked as throttled and shows its Retry-After in milliseconds; the
        // 600-character developer message is cut to 512 characters plus "...".
        var throttled = await Marshal(HttpStatusCode.TooManyRequests, "{\"developerMessage\":\"" + new string('x', 600) + "\"}",
            r => r.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromMilliseconds(250)));
        Assert.Equal("Forma API error: HTTP 429 Too Many Requests throttled Retry-After=250ms developerMessage=" + new string('x', 512) + "...", throttled.Message);
        // A body with only "message" uses that text, followed by the status.
        Assert.Equal("Forma API error: busy (HTTP 503)", (await Marshal(HttpStatusCode.ServiceUnavailable, """{"message":"busy"}""")).Message);
        // A body that is not JSON, or JSON that is not an object like "[1]", is appended raw after
        // "body:".
        Assert.Equal("Forma API error: HTTP 502, body: <html>bad gateway</html>", (await Marshal(HttpStatusCode.BadGateway, "<html>bad gateway</html>")).Message);
        Assert.Equal("Forma API error: HTTP 400, body: [1]", (await Marshal(HttpStatusCode.BadRequest, "[1]")).Message);
    }

    [Fact]
    public void Retry_settings_map_to_bounded_client_defaults()
    {
        // Initial 0, multiplier 0.5 and maximum 0 all clamp up to 1 ms, so the backoff never drops
        // to zero.
        var low = new ClientDefaultsRetryOptions();
        AccFluentRetry.ApplyToDevPortal(new AccRetrySettings { InitialDelaySeconds = 0, BackoffMultiplier = 0.5, MaxDelaySeconds = 0 }, low);
        Assert.Equal((TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(1)), (low.Min, low.Delta, low.Max));
        var capped = new ClientDefaultsRetryOptions();
        // Initial 40 s with multiplier 2 would give an 80 s step, which is capped at the 60 s
        // maximum, giving Min 40, Delta 60, Max 60.
        AccFluentRetry.ApplyToDevPortal(new AccRetrySettings { InitialDelaySeconds = 40, BackoffMultiplier = 2, MaxDelaySeconds = 60 }, capped);
        Assert.Equal((40, 60, 60), (capped.Min.TotalSeconds, capped.Delta.TotalSeconds, capped.Max.TotalSeconds));

        // With 5 attempts the retry count is 5, Retry-After headers are honoured and the step
        // keeps its default of 2 seconds.
        var defaults = AccFluentDevPortalClientDefaults.Build(new Options { AccDocs = { Retry = { MaxRetryAttempts = 5 } } });
        Assert.Equal((5, true, 2.0), (defaults.Retry.Retries, defaults.RespectRetryAfter, defaults.Retry.Delta.TotalSeconds));
        // Zero attempts turns retrying off and with it the use of Retry-After.
        var off = AccFluentDevPortalClientDefaults.Build(new Options { AccDocs = { Retry = { MaxRetryAttempts = 0 } } });
        Assert.Equal((0, false), (off.Retry.Retries, off.RespectRetryAfter));
    }

    [Fact]
    public void Queue_full_is_recognised_through_wrappers_and_legacy_messages()
    {
        // The check walks inner exceptions, so a BulkheadRejectedException wrapped in another
        // exception still counts as a full gate.
        Assert.True(AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(new Exception("outer", new BulkheadRejectedException())));
        // Inside an AggregateException each inner exception is checked, and "queue is full" is
        // found in any casing.
        Assert.True(AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(new AggregateException(new IOException(), new InvalidOperationException("Request QUEUE IS FULL"))));
        Assert.True(AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(new InvalidOperationException("bulkhead is full")));
        // Only the "is full" wording counts; "bulkhead rejected" is not treated as a full gate.
        Assert.False(AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(new InvalidOperationException("bulkhead rejected")));
        // A "queue is full" text on an HttpRequestException is not counted.
        Assert.False(AccSdkConcurrencyGateExceptionClassifier.IsConcurrencyGateFull(new AggregateException(new HttpRequestException("queue is full"))));
    }

    [Fact]
    public async Task The_gate_logs_a_429_with_its_wait_and_queue_full_once_per_cooldown()
    {
        var logs = new ListLoggerProvider();
        var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(1.5));
        // The dictionary carries the last log time between calls, which is what lets repeated
        // rejections be logged once per cooldown.
        var lastLogged = new ConcurrentDictionary<string, long>();

        // A 429 thrown by the work passes through unchanged and is logged once with the surface
        // name and its Retry-After of 1.5 s.
        await Assert.ThrowsAsync<TooManyRequestsException>(() => AccSdkConcurrencyGateRunner.ExecuteAsync<int>(null, "Oss", "full",
            _ => throw new TooManyRequestsException(response), default, logs.CreateLogger("gate"), lastLogged));
        // Each bulkhead rejection becomes an HttpRequestException with the given message "full",
        // but only the first is logged, because the second falls within the cooldown kept in
        // lastLogged.
        for (var i = 0; i < 2; i++)
            Assert.Equal("full", (await Assert.ThrowsAsync<HttpRequestException>(() => AccSdkConcurrencyGateRunner.ExecuteAsync<int>(null, "Oss", "full",
                _ => throw new BulkheadRejectedException(), default, logs.CreateLogger("gate"), lastLogged))).Message);

        // The two entries are the 429 and the first queue-full rejection.
        Assert.Equal(2, logs.Entries.Count);
        Assert.Contains("Surface=Oss", logs.Entries[0].Message);
        Assert.Contains("RetryAfter=1.5s", logs.Entries[0].Message);
        Assert.Contains("Oss SDK concurrency gate rejected work", logs.Entries[1].Message);
    }
}
