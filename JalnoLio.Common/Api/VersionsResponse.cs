/*
 * Body of the versions route, as SylaniaApiClient.GetVersionsAsync deserializes it.
 */
namespace JalnoLio.Common.Api;

public record VersionsResponse(List<VersionDto> Versions);
