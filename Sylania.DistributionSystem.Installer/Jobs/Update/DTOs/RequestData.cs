/*
 * Pairs an HTTP response with the chunk ranges it carries; both properties must be set when the
 * object is created.
 */
using System.Collections.Generic;
using System.Net.Http;
using Sylania.DistributionSystem.Installer.UpdatePlanning;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.DTOs;

public sealed class RequestData {
    public required IList<ChunkRange>  ChunkRanges    { get; set; }
    public required HttpResponseMessage ResponseMessage { get; set; }
}
