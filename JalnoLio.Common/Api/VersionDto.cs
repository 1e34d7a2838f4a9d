/*
 * One entry of the versions route: server id, version label and date.
 */
namespace JalnoLio.Common.Api;

public record VersionDto(string VersionId, string Version, DateTime Date);
