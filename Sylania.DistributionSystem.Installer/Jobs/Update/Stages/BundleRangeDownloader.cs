/*
 * Downloads byte ranges of bundle files over HTTP and passes each response, with its body still
 * unread, to a channel for the next stage. StartAsync first sends a HEAD request for the first
 * request's bundle and stops unless the server advertises byte ranges. It then runs up to eight
 * requests at once. Each request waits for a slot in a ten-slot semaphore and goes through the
 * retry pipeline. A response is passed on only if its content length equals the summed compressed
 * sizes of its chunk ranges. The writer is completed whether the run succeeds or fails, so the
 * reader's loop ends either way.
 */
using Sylania.DistributionSystem.Core.Utilities;
using Sylania.DistributionSystem.Installer.Jobs.Update.DTOs;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Channels;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public class BundleRangeDownloader : IDisposable
{
    private readonly HttpClient _client;
    private readonly ILogger<BundleRangeDownloader> _logger;
    /// <summary>
    /// Caps DownloadChunkData at ten concurrent calls, including calls made from outside
    /// StartAsync.
    /// </summary>
    private readonly SemaphoreSlim _throttle = new(10);
    private readonly ResiliencePipeline _httpRetryPipeline;

    public BundleRangeDownloader(HttpClient httpClient, ILogger<BundleRangeDownloader> logger)
    {
        // Retries network failures, timeouts and transient error statuses without a count limit, with
        // a jittered ten-second delay, until the overall one-hour timeout or cancellation ends them.
        _httpRetryPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions()
            {
                ShouldHandle = new PredicateBuilder().Handle<TaskCanceledException>().
                                                        Handle<TimeoutException>()
                                                        .Handle<HttpRequestException>(e => e.StatusCode is null or HttpStatusCode.RequestTimeout
                                                            or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError),
                Delay = TimeSpan.FromSeconds(10),
                MaxRetryAttempts = int.MaxValue,
                UseJitter = true
            }).AddTimeout(TimeSpan.FromHours(1))
            .Build();
        _logger = logger;
        _client = httpClient;
    }

    /// <summary>
    /// Also disposes the HttpClient passed to the constructor, so that client must not be used
    /// after this object is disposed.
    /// </summary>
    public void Dispose()
    {
        _throttle.Dispose();
        _client.Dispose();
    }

    public async Task StartAsync(IList<DownloadRequest> requests,
        StatsReporter statsReporter,
        ChannelWriter<RequestData> output,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Taken before the range check, so the reported duration includes the HEAD request.
            var startTime = Stopwatch.GetTimestamp();

            // With no requests the check is skipped, ForEachAsync returns at once, and the writer
            // is completed with nothing written.
            if (requests.Any())
            {
                // Only the first request's bundle is probed, and the result is applied to every
                // bundle.
                var supportsRanges = await CheckRangeRequestSupport(_client, requests.First().BundleHash, cancellationToken);
                if (!supportsRanges)
                {
                    throw new NotSupportedException("The server does not support range requests.");
                }
            }

            // Parallel bodies update this counter with Interlocked; it feeds only the debug log.
            int requestsCompleted = default;
            int totalRequests = requests.Count;

            await Parallel.ForEachAsync(requests,
                new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = 8
                },
                async (request, token) =>
                {
                    // A failed request is logged and ends the download with its error.
                    try
                    {
                        var data = await DownloadChunkData(request, token);

                        _logger.LogDebug("Downloaded bundle {BundleId:X}. {Count} chunks", request.BundleHash,
                            data.ChunkRanges.Count);

                        // Only the headers have been received at this point; the consumer reads
                        // the body from the response carried in the data.
                        await output.WriteAsync(data, token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An Error occured in the downloader");
                        throw;
                    }

                    Interlocked.Increment(ref requestsCompleted);

                    _logger.LogDebug("Downloader {Count}/{Total} requests completed", requestsCompleted, totalRequests);
                });

            var duration = Stopwatch.GetElapsedTime(startTime);
            statsReporter.ReportCompletionTime("Downloader", duration);
            // Completing the writer tells the decompressors that no more data follows; on an error
            // the catch below completes it.
            output.Complete();
            _logger.LogDebug("Downloader Finished in {Time:c}", duration);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occured while downloading");
            // TryComplete does not throw if the writer is already complete, so the original error
            // is the one rethrown.
            output.TryComplete();
            throw;
        }
    }

    /// <summary>
    /// Holds a throttle slot for the whole call, including retry delays. The expected length is the
    /// sum of the compressed sizes; for example, ranges of 100 and 250 bytes require a
    /// Content-Length of 350.
    /// </summary>
    public async Task<RequestData> DownloadChunkData(DownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        using var _ = await ThrottleScope.BeginScope(_throttle, cancellationToken);

        var response = await _httpRetryPipeline.ExecuteAsync(async (token) =>
        {
            return await MakeRequest(_client, request, token);
        }, cancellationToken);
        var contentLength = response.Content.Headers.ContentLength;
        var expectedLength = request.ChunkRanges.Sum(x => (int)x.CompressedSize);

        // A response that fails these checks is disposed, as no consumer will read it.
        if (contentLength != expectedLength)
            response.Dispose();

        if (!contentLength.HasValue)
            throw new Exception("null totalbyutes");

        if (contentLength.Value != expectedLength)
            throw new Exception($"Request content length mismatch. Should be {expectedLength} but got {contentLength}");

        return new RequestData
        {
            ResponseMessage = response,
            ChunkRanges = request.ChunkRanges
        };
    }

    /// <summary>
    /// Until is exclusive while the HTTP Range end is inclusive, so From 0 and Until 350 send
    /// "bytes=0-349". The URI is relative, so it resolves against the client's base address; a hash
    /// of 255 requests "FF.bundle".
    /// </summary>
    public async Task<HttpResponseMessage> MakeRequest(HttpClient client,
        DownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Starting download of Bundle {BundleName:X} @ {From}-{Until}",
            request.BundleHash, request.From, request.Until);

        var response = await client.SendAsync(new HttpRequestMessage
        {
            RequestUri = new Uri($"{request.BundleHash:X}.bundle", UriKind.Relative),
            Headers =
                {
                    { "User-Agent", "FUCS" },
                    { "Range", $"bytes={request.From}-{request.Until - 1}" }
                }
        }, cancellationToken);
        // EnsureSuccessStatusCode throws an HttpRequestException carrying the status code. The
        // retry pipeline retries 408, 429 and 5xx, while other statuses such as 404 end the
        // download.
        if (!response.IsSuccessStatusCode)
            response.Dispose();
        response.EnsureSuccessStatusCode();
        return response;
    }

    /// <summary>
    /// Makes a single HEAD request without the retry pipeline. Returns true only when Accept-Ranges
    /// includes "bytes", so "none" or a missing header returns false.
    /// </summary>
    private async Task<bool> CheckRangeRequestSupport(HttpClient client, ulong bundleHash,
        CancellationToken cancellationToken)
    {
        var headRequest = new HttpRequestMessage
        {
            Method = HttpMethod.Head,
            RequestUri = new Uri($"{bundleHash:X}.bundle", UriKind.Relative),
            Headers =
                {
                    { "User-Agent", "FUCS" }
                }
        };

        var response = await client.SendAsync(headRequest, cancellationToken);

        // Check for the "Accept-Ranges" header
        if (!response.Headers.Contains("Accept-Ranges"))
        {
            return false; // Range requests are not supported
        }

        // Verify the value of the header
        return response.Headers.GetValues("Accept-Ranges").Contains("bytes");
    }
}
