/*
 * Sorts every recorded pointer position into one of five groups by where its target lands, then
 * emits relocation sections in a fixed order: header and names, buffer, memory pool, external
 * files. Each target is read back from the bytes already written, so all slots must be resolved
 * before Build runs. An empty buffer layout gives the header plus four or five placeholders, the
 * last of which becomes the external section when there is one. A clustered layout gives header,
 * two empty sections, one merged buffer section, pool and external. Otherwise there are two buffer
 * pages, plus one extra empty section on Switch2.
 */
using BfresSharp.Container;
using BfresSharp.Model;
using BfresSharp.Switch.Models;
using BfresSharp.Switch.Relocation;

namespace BfresSharp.Switch.IO;

/// <summary>
/// <para>
/// Splits the recorded pointer words into relocation sections by where each word's target
/// falls — header and names, the buffer (in two pages, or one when clustered), the memory pool
/// and the external files. An empty buffer layout leaves the middle sections at zero size.
/// </para>
/// </summary>
public static class SwitchSectionBuilder
{
    /// <summary>
    /// Groups are 0 for header and names, 1 and 2 for the two buffer pages, 3 for the pool and 4
    /// for the external files.
    /// </summary>
    private const int SectionCount = 5;
    public const int MemoryPoolSize = 0x120;

    public static List<RelocationSection> Build(
        SwitchWriter writer, ResFile file, SwitchBufferLayout layout, SectionBounds bounds)
    {
        var groups = new List<long>[SectionCount];
        for (int i = 0; i < SectionCount; i++)
        {
            groups[i] = [];
        }

        // Positions are sorted so each group lists its words in file order.
        foreach (long position in writer.Pointers.OrderBy(p => p))
        {
            int at = (int)position;
            long target = (long)BitConverter.ToUInt64(writer.Out.Written.Slice(at, 8));
            groups[SectionOf(target, layout, bounds)].Add(position);
        }

        // The header section runs from offset 0 to the end of the string pool.
        uint headerSectionSize = (uint)bounds.StringEnd;
        var sections = new List<RelocationSection>
        {
            new(0, headerSectionSize, RelocationEncoder.Encode(groups[0]).ToArray())
        };

        // An ExternalAt of zero means there are no external files.
        bool external = bounds.ExternalAt != 0;
        uint externalSize = (uint)(external ? bounds.ExternalEnd - bounds.ExternalAt : 0);
        if (layout.IsEmpty)
        {
            int tailSections = file.Platform == BfresPlatform.Switch2 ? 5 : 4;
            // On Switch with external files this adds three empty sections and then the external
            // one, so there are four either way.
            for (int i = 0; i < tailSections - (external ? 1 : 0); i++)
            {
                sections.Add(new RelocationSection(headerSectionSize, 0, Array.Empty<RelocationEntry>()));
            }

            if (external)
            {
                sections.Add(new RelocationSection((uint)bounds.ExternalAt, externalSize,
                    RelocationEncoder.Encode(groups[4]).ToArray()));
            }

            return sections;
        }

        if (layout.HasClusters)
        {
            sections.Add(new RelocationSection(headerSectionSize, 0, Array.Empty<RelocationEntry>()));
            sections.Add(new RelocationSection(headerSectionSize, 0, Array.Empty<RelocationEntry>()));
            // Clustered data is relocated as one section, so both page groups are merged and
            // re-sorted.
            var data = new List<long>(groups[1].Concat(groups[2]).Order());
            sections.Add(new RelocationSection((uint)bounds.BufferBase,
                (uint)layout.TotalSize, RelocationEncoder.Encode(data).ToArray()));
            sections.Add(new RelocationSection((uint)bounds.PoolAt, MemoryPoolSize,
                RelocationEncoder.Encode(groups[3]).ToArray()));
            // With no external files, the section starts where the pool ends, with size zero.
            sections.Add(new RelocationSection(external ? (uint)bounds.ExternalAt : (uint)(bounds.PoolAt + MemoryPoolSize),
                externalSize, RelocationEncoder.Encode(groups[4]).ToArray()));
            return sections;
        }

        // With BufferBase 0x2000 and SplitAt 0x1000, the second page starts at 0x3000.
        long secondPageAt = bounds.BufferBase + layout.SplitAt;
        long poolEnd = bounds.PoolAt + MemoryPoolSize;
        sections.Add(new RelocationSection((uint)bounds.BufferBase, (uint)layout.SplitAt,
            RelocationEncoder.Encode(groups[1]).ToArray()));
        sections.Add(new RelocationSection((uint)secondPageAt,
            (uint)(layout.TotalSize - layout.SplitAt),
            RelocationEncoder.Encode(groups[2]).ToArray()));
        if (file.Platform == BfresPlatform.Switch2)
        {
            // Switch2 carries an extra zero-size section at the pool start.
            sections.Add(new RelocationSection((uint)bounds.PoolAt, 0, Array.Empty<RelocationEntry>()));
        }

        sections.Add(new RelocationSection((uint)bounds.PoolAt, MemoryPoolSize,
            RelocationEncoder.Encode(groups[3]).ToArray()));
        uint externalAt = external ? (uint)bounds.ExternalAt : (uint)poolEnd;
        sections.Add(new RelocationSection(externalAt, externalSize,
            RelocationEncoder.Encode(groups[4]).ToArray()));
        return sections;
    }

    /// <summary>The section a pointer target falls in.</summary>
    private static int SectionOf(long target, SwitchBufferLayout layout, SectionBounds bounds)
    {
        // This check comes before the pool test, which would otherwise also claim targets past
        // ExternalAt.
        if (bounds.ExternalAt != 0 && target >= bounds.ExternalAt)
        {
            return 4;
        }

        // With an empty layout, every non-external target falls in the header group.
        if (layout.IsEmpty || target < bounds.BufferBase)
        {
            return 0;
        }

        if (target >= bounds.PoolAt)
        {
            return 3;
        }

        // Using the numbers above, a target at 0x2FF8 goes to group 1 and one at 0x3000 goes to
        // group 2.
        return target >= bounds.BufferBase + layout.SplitAt ? 2 : 1;
    }
}

/// <summary>Absolute offsets of the section boundaries in the final file.</summary>
public readonly record struct SectionBounds(long StringEnd, long BufferBase, long PoolAt,
    long ExternalAt, long ExternalEnd);
