/*
 * Pairs a chunk's ulong hash with the chunk's data from the core domain.
 */
using Sylania.DistributionSystem.Core.Domain;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.DTOs;

public record WritableChunk(ulong Hash, ChunkData Data);
