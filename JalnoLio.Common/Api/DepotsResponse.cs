/*
 * Body of the depots route: a version's depots, each with its manifest link.
 */
namespace JalnoLio.Common.Api;

public record DepotsResponse(List<DepotDto> Depots);
