using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Fixed 0.8/1.0 <c>FMDL</c> header layout.
/// </summary>
public sealed class ModelLayout
{
	/// <summary>
	/// Slot offsets are relative to the end of Fields, not to the start of the header.
	/// </summary>
	private readonly SwitchProfile _profile;
	private readonly bool _modern;
	private readonly bool _v10;
	/// <summary>Logical bytes reserved by v1.0 model metadata extension.</summary>
	public const int ExtensionSize = 32;

	/// <summary>Skeleton offset slot.</summary>
	public const int Skeleton = 16;
	/// <summary>Vertex-buffer array offset slot.</summary>
	public const int VertexBuffers = 24;
	/// <summary>Shape array offset slot.</summary>
	public const int Shapes = 32;
	/// <summary>Shape dictionary offset slot.</summary>
	public const int ShapeDict = 40;
	/// <summary>Material array offset slot.</summary>
	public const int Materials = 48;
	/// <summary>Creates the fixed FMDL layout.</summary>
	public ModelLayout(SwitchProfile profile)
	{
		_profile = profile;
		_modern = _profile.Modern;
		_v10 = _profile.Version.Major >= 10;
	}
	/// <summary>Material dictionary offset slot.</summary>
	public int MaterialDict => _profile.Version.Major switch
	{
		9 => 56 + 8,
		_ => 56,
	};
	/// <summary>Metadata assignment offset slot.</summary>
	public int ShaderAssigns => 56 + 8;
	/// <summary>True when the profile carries the metadata assignment block slot.</summary>
	public bool HasShaderAssigns => _v10;
	/// <summary>User-data array offset slot.</summary>
	public int UserArray => _modern ? 56 + 8 + 8 : 56 + 8;
	/// <summary>User-data dictionary offset slot.</summary>
	public int UserDict => UserArray + 8;
	/// <summary>Resource count area.</summary>
	public int Counts => _modern ? 80 + 16 : 80 + 8;
	/// <summary>Shader-assign count in modern profiles.</summary>
	public int ShaderAssignCount => Counts + 6;
	/// <summary>User-data count in legacy profiles.</summary>
	public int UserCount => _modern ? Counts + 8 : Counts + 6;
	/// <summary>Fixed header bytes before the builder-owned tail.</summary>
	public int Fields => _modern ? 8 : 16;
	/// <summary>Header bytes following the fixed fields, excluding the extension.</summary>
	public int Extension => Counts + 16;
	/// <summary>True when this build emits v1.0's 32 reserved tail bytes.</summary>
	public bool HasExtension => _v10 && (_profile.Version.Minor >= 4 || _profile.Version.Major > 10);

	/// <summary>Total fixed <c>FMDL</c> header size.</summary>
	public int Size => Fields + Extension + (HasExtension ? ExtensionSize : 0);
}
