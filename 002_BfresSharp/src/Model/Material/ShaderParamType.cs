namespace BfresSharp.Model.Material;

/// <summary>
/// The type of a shader parameter. The codes are a contract with <see cref="ShaderParam.SizeOf"/> and
/// <see cref="ShaderParamValues.IsFloat"/>: 0–15 are scalars and vectors of <c>(code &amp; 3) + 1</c>
/// components, 16–27 matrices, 28–31 the transforms, and 12–31 hold floats. The names appear in the
/// YAML text.
/// </summary>
public enum ShaderParamType : byte
{
    /// <summary>
    /// One boolean.
    /// </summary>
    Bool = 0,

    /// <summary>
    /// Two booleans.
    /// </summary>
    Bool2 = 1,

    /// <summary>
    /// Three booleans.
    /// </summary>
    Bool3 = 2,

    /// <summary>
    /// Four booleans.
    /// </summary>
    Bool4 = 3,

    /// <summary>
    /// One signed integer.
    /// </summary>
    Int = 4,

    /// <summary>
    /// Two signed integers.
    /// </summary>
    Int2 = 5,

    /// <summary>
    /// Three signed integers.
    /// </summary>
    Int3 = 6,

    /// <summary>
    /// Four signed integers.
    /// </summary>
    Int4 = 7,

    /// <summary>
    /// One unsigned integer.
    /// </summary>
    UInt = 8,

    /// <summary>
    /// Two unsigned integers.
    /// </summary>
    UInt2 = 9,

    /// <summary>
    /// Three unsigned integers.
    /// </summary>
    UInt3 = 10,

    /// <summary>
    /// Four unsigned integers.
    /// </summary>
    UInt4 = 11,

    /// <summary>
    /// One float.
    /// </summary>
    Float = 12,

    /// <summary>
    /// Two floats.
    /// </summary>
    Float2 = 13,

    /// <summary>
    /// Three floats.
    /// </summary>
    Float3 = 14,

    /// <summary>
    /// Four floats.
    /// </summary>
    Float4 = 15,

    /// <summary>
    /// Unused code of the two-row matrices.
    /// </summary>
    Reserved2 = 16,

    /// <summary>
    /// A 2×2 float matrix.
    /// </summary>
    Float2x2 = 17,

    /// <summary>
    /// A 2×3 float matrix.
    /// </summary>
    Float2x3 = 18,

    /// <summary>
    /// A 2×4 float matrix.
    /// </summary>
    Float2x4 = 19,

    /// <summary>
    /// Unused code of the three-row matrices.
    /// </summary>
    Reserved3 = 20,

    /// <summary>
    /// A 3×2 float matrix.
    /// </summary>
    Float3x2 = 21,

    /// <summary>
    /// A 3×3 float matrix.
    /// </summary>
    Float3x3 = 22,

    /// <summary>
    /// A 3×4 float matrix.
    /// </summary>
    Float3x4 = 23,

    /// <summary>
    /// Unused code of the four-row matrices.
    /// </summary>
    Reserved4 = 24,

    /// <summary>
    /// A 4×2 float matrix.
    /// </summary>
    Float4x2 = 25,

    /// <summary>
    /// A 4×3 float matrix.
    /// </summary>
    Float4x3 = 26,

    /// <summary>
    /// A 4×4 float matrix.
    /// </summary>
    Float4x4 = 27,

    /// <summary>
    /// A 2D scale, rotate and translate: five floats.
    /// </summary>
    Srt2D = 28,

    /// <summary>
    /// A 3D scale, rotate and translate: nine floats.
    /// </summary>
    Srt3D = 29,

    /// <summary>
    /// A texture transform: a mode word and five floats.
    /// </summary>
    TexSrt = 30,

    /// <summary>
    /// A texture transform with a matrix pointer: a mode word, five floats and a pointer word.
    /// </summary>
    TexSrtEx = 31,
}
