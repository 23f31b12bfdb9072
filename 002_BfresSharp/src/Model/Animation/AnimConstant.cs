/*
 * Holds a raw 32-bit animation constant that can be read back either as float bits or as a signed
 * int.
 */
namespace BfresSharp.Model.Animation;

public readonly record struct AnimConstant(uint AnimDataOffset, uint Value)
{
    public float AsSingle => BitConverter.UInt32BitsToSingle(Value);
    public int   AsInt32  => unchecked((int)Value);
}
