/*
 * Collects each field that points at one out-of-line value and, once Target is set, patches each
 * field with its distance to that value; the first field is held apart, so a value referenced once
 * needs no list.
 */
using BfresSharp.Binary;

namespace BfresSharp.WiiU.IO;

/// <summary>A value to be written out of line, named by where it was referenced from.</summary>
internal sealed class Entry
{
    private int _first = -1;
    private List<int>? _more;

    public Entry(int index, Action write)
    {
        Index = index;
        Write = write;
        Target = -1;
    }

    public bool HasFields => _first >= 0;

    public void AddField(int field)
    {
        if (_first < 0)
        {
            _first = field;
        }
        else
        {
            (_more ??= []).Add(field);
        }
    }

    public void Resolve(ByteBuilder o)
    {
        if (_first < 0)
        {
            return;
        }

        // Offsets are relative to the field itself: a field at 0x10 with Target 0x40 gets 0x30.
        o.SetU32(_first, (uint)(Target - _first));
        if (_more == null)
        {
            return;
        }

        foreach (var field in _more)
        {
            o.SetU32(field, (uint)(Target - field));
        }
    }

    public int Target { get; set; }

    public int Index { get; }

    public Action Write { get; }
}
