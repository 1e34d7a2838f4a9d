/*
 * Groups a file's manifest chunks into slices: runs of chunks that sit back to back in the file
 * and come from the same bundle. Plan sorts the chunks by file offset, then walks them once,
 * either extending the open slice or closing it and opening a new one. Each slice records its file
 * range, total size, depot and path. Each chunk in a slice records its offset within that slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sylania.DistributionSystem.Core.Domain;
using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public static class SlicePlanner
{
    /// <summary>
    /// A run of contiguous same-bundle chunks longer than this is split, so the 65th chunk opens a
    /// new slice.
    /// </summary>
    const int MaxChunksPerSlice = 64;
    
    public static IList<Slice> Plan(UPath fullPath, Guid depotId, List<ManifestChunk> manifestChunks)
    {
        var slices = new List<Slice>();
        // An empty input returns an empty list without touching the caller's list.
        if (manifestChunks.Count == 0)
        {
            return slices;
        }
        
        // Sorts the caller's list in place; the contiguity test below only works when offsets
        // ascend.
        manifestChunks.Sort((x, y)=> x.FileOffset.CompareTo(y.FileOffset));
        
        Slice currentSlice = null;
        var sliceOffset = 0;
        foreach (var chunk in manifestChunks)
        {
            // Example: chunks at 0 (size 100) and 100 (size 50) from one bundle form one slice
            // spanning 0 to 150, and a chunk at 200 then opens a new slice because of the gap.
            if (currentSlice is not null && currentSlice.FileEnd == chunk.FileOffset && currentSlice.Chunks.Count < MaxChunksPerSlice
                // We can only append chunks within the same bundle, we want decompression to only happen once when possible
                && chunk.BundleHash == currentSlice.Chunks.Last().BundleHash
                )
            {
                currentSlice.Chunks.Add(new SliceChunk
                {
                    ChunkHash = chunk.ChunkHash,
                    ChunkSize = (int)chunk.ChunkRawSize,
                    SliceOffset = sliceOffset,
                    FileOffset = chunk.FileOffset,
                    BundleHash = chunk.BundleHash
                });
                currentSlice.FileEnd = chunk.FileOffset + chunk.ChunkRawSize;
                currentSlice.Size += chunk.ChunkRawSize;
                // sliceOffset is where the next appended chunk starts within the slice, here 100
                // then 150.
                sliceOffset += (int)chunk.ChunkRawSize;
            }
            else
            {
                if (currentSlice is not null)
                {
                    // Add the current chunks to the batch (this chunk breaks the streak)
                    slices.Add(currentSlice);
                }
                currentSlice = new Slice
                {
                    FileOffset = chunk.FileOffset,
                    FileEnd = chunk.FileOffset + chunk.ChunkRawSize,
                    Size = chunk.ChunkRawSize,
                    DepotId = depotId,
                    FullPath = fullPath,
                    Chunks = {
                        new SliceChunk
                        {
                            ChunkHash = chunk.ChunkHash,
                            ChunkSize = (int)chunk.ChunkRawSize,
                            SliceOffset = 0,
                            FileOffset = chunk.FileOffset,
                            BundleHash = chunk.BundleHash
                        }
                    }
                };
                // The first chunk sits at slice offset 0, so the next one starts right after it.
                sliceOffset = (int)chunk.ChunkRawSize;
            }
        }
        
        // The last open slice never meets a breaking chunk, so it is added here.
        if (currentSlice is not null)
        {
            // Don't forget the last batch which didn't break by the end of the old chunks
            slices.Add(currentSlice);
        }
        return slices;
    }
}
