/*
 * Extends Velopack's asset feed record with an init-only base URL, empty by default rather than
 * null.
 */
using Velopack;

namespace JalnoLio.Common.Api;

public record SylaniaAssetFeed : VelopackAssetFeed
{
    public string BaseUrl { get; init; } = string.Empty;
}
