using System;
using System.Collections.Generic;

namespace BfresSharp.Switch.Relocation;

/// <summary>
/// Generates relocation entries from an absolute list of pointer positions - the inverse of
/// <see cref="RelocationEntry.Pointers"/>.
/// </summary>
public static class RelocationEncoder
{
    /// <summary>
    /// Compresses <paramref name="pointers"/> (absolute file offsets) into relocation entries:
    /// greedy runs of 8-byte-spaced pointers, merging further runs of equal length at a fixed stride.
    /// </summary>
    public static List<RelocationEntry> Encode(IReadOnlyList<long> pointers)
    {
        // Each flag marks a pointer index that an emitted entry already covers. Every pointer is
        // covered exactly once.
        var covered = new bool[pointers.Count];
        // This maps an absolute offset to its index so that a stripe at a given stride can be
        // found in O(1). With duplicate offsets, the last index wins.
        var indexOf = new Dictionary<long, int>(pointers.Count);
        for (var i = 0; i < pointers.Count; i++)
        {
            indexOf[pointers[i]] = i;
        }

        var result = new List<RelocationEntry>();
        // Entries are emitted in order of their first uncovered pointer. Pointers are expected to
        // be sorted ascending, because runs only extend forward.
        for (var start = 0; start < pointers.Count; start++)
        {
            if (!covered[start])
            {
                result.Add(EncodeFrom(pointers, indexOf, covered, start));
            }
        }

        return result;
    }

    private static RelocationEntry EncodeFrom(
        IReadOnlyList<long> pointers, Dictionary<long, int> indexOf, bool[] covered, int start)
    {
        var run = RunLength(pointers, covered, start);
        Cover(covered, start, run);

        // The first run is covered before the search, so the search can only match a later run.
        var distance = FindDistance(pointers, covered, start, run);
        if (distance == 0)
        {
            // A lone run becomes one stripe with no padding.
            return new RelocationEntry((uint)pointers[start], 1, run, 0);
        }

        var structCount = 1;
        // Stripes are added only while each next stride position begins an uncovered run of the
        // same length. The first gap ends the entry.
        while (structCount < RelocationEntry.MaxStructCount &&
            RunAt(pointers, indexOf, covered, pointers[start] + structCount * distance, run) is { } next)
        {
            Cover(covered, next, run);
            structCount++;
        }

        // For example, a run of 2 at stride 32 bytes gives 32/8 - 2 = 2 padding slots.
        var padding = (int)(distance / RelocationEntry.PointerSize) - run;
        return new RelocationEntry((uint)pointers[start], structCount, run, structCount > 1 ? padding : 0);
    }

    /// <summary>
    /// The byte distance from the run at <paramref name="start"/> to the next uncovered run of the same
    /// length within padding range, or 0 when there is none.
    /// </summary>
    private static long FindDistance(IReadOnlyList<long> pointers, bool[] covered, int start, int run)
    {
        var first = pointers[start];
        // Padding is at most 255 slots, so a following run must start within run+255 slots of the
        // first.
        var searchLimit = first + (run + RelocationEntry.MaxPaddingCount) * RelocationEntry.PointerSize;
        var next = start + run;
        while (next < pointers.Count && pointers[next] <= searchLimit)
        {
            var runLength = RunLength(pointers, covered, next);
            if (!covered[next] && runLength == run)
            {
                // Only the nearest matching run is tried. Later candidates are never considered.
                return pointers[next] - first;
            }

            next += runLength;
        }

        return 0;
    }

    /// <summary>The run stored at <paramref name="position"/>, or <c>null</c> when it is not an uncovered run of <paramref name="run"/> pointers.</summary>
    private static int? RunAt(
        IReadOnlyList<long> pointers, Dictionary<long, int> indexOf, bool[] covered, long position, int run)
    {
        if (!indexOf.TryGetValue(position, out var index) || covered[index])
        {
            return null;
        }

        // A run that continues an uncovered pointer just before it is part of a longer run, so it
        // is rejected.
        if ((index > 0 && !covered[index - 1] && pointers[index - 1] == position - RelocationEntry.PointerSize) ||
            RunLength(pointers, covered, index) != run)
        {
            return null;
        }

        return index;
    }

    /// <summary>The number of consecutive pointers starting at <paramref name="start"/> spaced 8 bytes apart.</summary>
    private static int RunLength(IReadOnlyList<long> pointers, bool[] covered, int start)
    {
        var length = 1;
        // A run is capped at 255 pointers and stops at covered slots and at the first gap in the
        // 8-byte spacing.
        while (start + length < pointers.Count && length < RelocationEntry.MaxOffsetCount &&
            !covered[start + length] && pointers[start + length] == pointers[start] + length * RelocationEntry.PointerSize)
        {
            length++;
        }

        return length;
    }

    private static void Cover(bool[] covered, int start, int count)
    {
        for (var i = 0; i < count; i++)
        {
            covered[start + i] = true;
        }
    }
}
