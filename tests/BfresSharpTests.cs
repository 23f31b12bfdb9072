using System.Numerics;
using BfresSharp;
using BfresSharp.Binary;
using BfresSharp.Container;
using BfresSharp.Errors;
using BfresSharp.Gx2;
using BfresSharp.Model;
using BfresSharp.Model.Animation;
using BfresSharp.Model.Geometry;
using BfresSharp.Model.Material;
using BfresSharp.Model.Skeleton;
using BfresSharp.Model.Texture;
using BfresSharp.Text;

namespace Tests;

public class BfresSharpTests
{
    /// <summary>
    /// A file with one of each part both platforms hold: a model (two bones, a shape, a vertex
    /// buffer, a material), an external file, a skeletal animation and a material animation whose
    /// one parameter has two curves sharing their header.
    /// </summary>
    private static ResFile Sample(BfresPlatform platform)
    {
        var version = new BfresVersion(platform, platform == BfresPlatform.WiiU ? 0x03040002u : 0x00090000u);
        var file = new ResFile { Platform = platform, Version = version, Name = "sample", Alignment = 12, DataAlignment = 8192 };
        var model = new ResModel { Name = "body" };
        model.Skeleton.Bones.Add("root", new Bone { ParentIndex = -1, SmoothMatrixIndex = -1, RigidMatrixIndex = -1, BillboardIndex = -1, Scale = Vector3.One, Rotation = new Vector4(0, 0, 0, 1) });
        model.Skeleton.Bones.Add("arm", new Bone { ParentIndex = 0, SmoothMatrixIndex = -1, RigidMatrixIndex = -1, BillboardIndex = -1, Scale = Vector3.One, Position = new Vector3(1, 2, 3) });
        var buffer = new VertexBuffer { VertexCount = 3 };
        buffer.Attributes.Add("_p0", new VertexAttrib { Name = "_p0", Format = GX2AttribFormat.Format_32_32_32_Single });
        buffer.Streams.Add(new VertexStream { Stride = 12, Data = Enumerable.Range(0, 36).Select(i => (byte)i).ToArray() });
        model.VertexBuffers.Add(buffer);
        var shape = new Shape { Name = "mesh" };
        shape.Meshes.Add(new Mesh { IndexData = new byte[] { 0, 0, 1, 0, 2, 0 }, SubMeshes = { new SubMesh(0, 3) } });
        model.Shapes.Add("mesh", shape);
        var material = new Material { Name = "skin", ShaderParamData = BitConverter.GetBytes(0.5f).Concat(BitConverter.GetBytes(2f)).ToArray() };
        material.ShaderParams.Add("color", new ShaderParam { Name = "color", Type = ShaderParamType.Float2 });
        var info = new RenderInfo { Name = "gsys_render_state_mode" };
        info.SetValue(new[] { "opaque" });
        material.RenderInfos.Add(info.Name, info);
        material.Samplers.Add("_a0", new Sampler { WrapU = TexWrap.Mirror, Registers = [1, 2, 3] });
        model.Materials.Add("skin", material);
        file.Models.Add("body", model);
        file.ExternalFiles.Add("notes.txt", new ExternalFile { Data = "hello"u8.ToArray() });

        var bone = new BoneAnim { Name = "arm", Flags = (uint)BoneAnimFlagsBase.Translate, BaseData = new BoneAnimData { Translate = new Vector3(4, 5, 6) } };
        bone.Curves.Add(new AnimCurve { CurveType = AnimCurveType.Linear, AnimDataOffset = 0x10, EndFrame = 10, Frames = [0, 10], Keys = [1, 0.5f, 6, 0] });
        var walk = new SkeletalAnim { Name = "walk", Flags = 4, FrameCount = 10, BindIndices = [1] };
        walk.BoneAnims.Add(bone);
        file.SkeletalAnims.Add("walk", walk);

        var item = new MaterialAnimItem { Name = "skin" };
        item.ParamAnimInfos.Add(new ParamAnimInfo { Name = "color", FloatCurveCount = 2, SubBindIndex = 0xFFFF });
        foreach (var offset in new uint[] { 0, 4 })
            item.Curves.Add(new AnimCurve { CurveType = AnimCurveType.StepFloat, AnimDataOffset = offset, EndFrame = 20, Frames = [0, 20], Keys = [offset, 1] });
        var glow = new MaterialAnim { Name = "glow", Flags = 4, FrameCount = 20, BindIndices = [0], Items = { item } };
        (platform == BfresPlatform.WiiU ? file.ShaderParamAnims : file.MaterialAnims).Add("glow", glow);
        return file;
    }

    /// <summary>Writes, reads back and writes again, and checks what the read gave back.</summary>
    private static ResFile RoundTrip(ResFile file)
    {
        var bytes = BfresFile.Write(file);
        var read = BfresFile.Read(bytes);
        Assert.Equal(bytes, BfresFile.Write(read));
        var model = read.Models["body"];
        Assert.Equal(new[] { "root", "arm" }, model.Skeleton.Bones.Keys);
        Assert.Equal(0, model.Skeleton.Bones["arm"].ParentIndex);
        Assert.Equal(new Vector3(1, 2, 3), model.Skeleton.Bones["arm"].Position);
        Assert.Equal(file.Models["body"].VertexBuffers[0].Streams[0].Data.ToArray(), model.VertexBuffers[0].Streams[0].Data.ToArray());
        Assert.Equal(new byte[] { 0, 0, 1, 0, 2, 0 }, model.Shapes["mesh"].Meshes[0].IndexData.ToArray());
        var material = model.Materials["skin"];
        Assert.Equal(ShaderParamType.Float2, material.ShaderParams["color"].Type);
        Assert.Equal("opaque", material.RenderInfos["gsys_render_state_mode"].Strings.Single());
        // A Switch sampler stores its fields, a Wii U one only its registers.
        if (read.Platform == BfresPlatform.WiiU) Assert.Equal(new uint[] { 1, 2, 3 }, material.Samplers["_a0"].Registers);
        else Assert.Equal(TexWrap.Mirror, material.Samplers["_a0"].WrapU);
        Assert.Equal("hello"u8.ToArray(), read.ExternalFiles["notes.txt"].Data.ToArray());
        var walk = read.SkeletalAnims["walk"];
        Assert.True(walk.Loop);
        Assert.Equal(new ushort[] { 1 }, walk.BindIndices);
        var bone = walk.BoneAnims.Single();
        Assert.Equal(new Vector3(4, 5, 6), bone.BaseData!.Translate);
        Assert.Equal(new float[] { 1, 0.5f, 6, 0 }, bone.Curves.Single().Keys);
        var glow = (read.Platform == BfresPlatform.WiiU ? read.ShaderParamAnims : read.MaterialAnims)["glow"];
        Assert.Equal(new float[] { 4, 1 }, glow.Items.Single().Curves[1].Keys);
        return read;
    }

    [Fact]
    public void SwitchFileRoundTrips() => RoundTrip(Sample(BfresPlatform.Switch));

    [Fact]
    public void WiiUFileRoundTrips()
    {
        var file = Sample(BfresPlatform.WiiU);
        var texture = new Texture { Name = "skin_alb", Dim = GX2SurfaceDim.Dim2D, Width = 4, Height = 4, Depth = 1, MipCount = 1, Format = GX2SurfaceFormat.TCS_R8_G8_B8_A8_UNorm, TileMode = GX2TileMode.LinearAligned, Alignment = 256, DataSize = 64, Data = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray() };
        var user = new UserData { Name = "author" };
        user.SetStrings(["me"]);
        texture.UserData.Add("author", user);
        file.Textures.Add("skin_alb", texture);
        var skin = file.Models["body"].Materials["skin"];
        skin.RenderState = new RenderState { BlendControl = new BlendControl { ColorSourceBlend = GX2BlendFunction.One, SeparateAlphaBlend = true } };
        // The Wii U reader sizes the volatile flags at one bit per shader parameter.
        skin.VolatileFlags = [0];
        // With no bind indices the reader must find none, not one read from the data after.
        file.ShaderParamAnims["glow"].BindIndices = [];
        var read = RoundTrip(file);
        Assert.Empty(read.ShaderParamAnims["glow"].BindIndices);
        // The user-data count closes the 0xC0-byte FTEX record; the entries follow it.
        var bytes = BfresFile.Write(read);
        var ftex = bytes.AsSpan().IndexOf("FTEX"u8);
        Assert.Equal(new byte[] { 0, 1 }, bytes[(ftex + 0xBC)..(ftex + 0xBE)]);
        Assert.Equal("me", read.Textures["skin_alb"].UserData["author"].GetStrings().Single());
        Assert.Equal(GX2SurfaceFormat.TCS_R8_G8_B8_A8_UNorm, read.Textures["skin_alb"].Format);
        var blend = read.Models["body"].Materials["skin"].RenderState.BlendControl;
        // The source factor sits in bits 0-4 and the separate-alpha flag in bit 29 of the GX2 word.
        Assert.Equal(0x2000_0001u, blend.Value);
        Assert.Equal(GX2BlendFunction.One, blend.ColorSourceBlend);
        // A second model grows the headers past where the texture's data was read from, so that
        // data and the blocks after it are appended instead of written over the new headers.
        var copy = Sample(BfresPlatform.WiiU).Models["body"];
        copy.Name = "copy";
        read.Models.Add("copy", copy);
        var grown = BfresFile.Read(BfresFile.Write(read));
        Assert.Equal(["body", "copy"], grown.Models.Keys);
        Assert.Equal(texture.Data.Value.ToArray(), grown.Textures["skin_alb"].Data.Value.ToArray());
        Assert.Equal("hello"u8.ToArray(), grown.ExternalFiles["notes.txt"].Data.ToArray());
    }

    [Fact]
    public void MaterialAnimYamlRoundTrips()
    {
        var yaml = MaterialAnimYaml.ToYaml(Sample(BfresPlatform.Switch).MaterialAnims["glow"]);
        // The two curves share a header, so they are shown as one animation with two columns.
        Assert.Contains("animation:", yaml);
        Assert.Contains("{frame: 20, value: [1, 1]}", yaml);
        var anim = MaterialAnimYaml.FromYaml(yaml.Replace("{frame: 20, value: [1, 1]}", "{frame: 20, value: [1, 3]}"));
        Assert.True(anim.Loop);
        Assert.Equal(new float[] { 0, 1 }, anim.Items.Single().Curves[0].Keys);
        Assert.Equal(new float[] { 4, 3 }, anim.Items.Single().Curves[1].Keys);
    }

    [Fact]
    public void ModelParamsYamlAppliesAnEdit()
    {
        var model = Sample(BfresPlatform.Switch).Models["body"];
        var material = model.Materials["skin"];
        // A parameter with an empty name is written out with that name, so the file applies.
        material.ShaderParamData = [.. material.ShaderParamData, .. BitConverter.GetBytes(3f)];
        material.ShaderParams.Add("", new ShaderParam { Type = ShaderParamType.Float, DataOffset = 8 });
        var yaml = ModelParamsYaml.ToYaml(model);
        Assert.Contains("{name: color, type: Float2, values: [0.5, 2]}", yaml);
        ModelParamsYaml.Apply(model, yaml.Replace("values: [0.5, 2]", "values: [0.5, 7]").Replace("value: 3", "value: 4"));
        Assert.Equal(new float[] { 0.5f, 7 }, ShaderParamValues.ReadFloats(material, material.ShaderParams["color"], false));
        Assert.Equal(new float[] { 4 }, ShaderParamValues.ReadFloats(material, material.ShaderParams[""], false));
        Assert.Throws<BfresFormatException>(() => ModelParamsYaml.Check("materials: [ { params: "));
    }

    [Fact]
    public void StepBoolKeysPackThirtyTwoToAWord()
    {
        var curve = new AnimCurve { CurveType = AnimCurveType.StepBool, BoolKeys = [.. Enumerable.Range(0, 33).Select(i => i % 3 == 0)] };
        var output = new ByteBuilder(ByteOrder.Little);
        CurveData.WriteKeys(output, curve);
        // The reader takes one word for each 32 keys, so 33 keys are two words.
        Assert.Equal(8, output.Length);
        var read = new AnimCurve { CurveType = AnimCurveType.StepBool };
        CurveData.ReadKeys(new ByteView(output.ToArray(), ByteOrder.Little), read, 0, 33);
        Assert.Equal(curve.BoolKeys, read.BoolKeys);
    }

    [Fact]
    public void TextureLevelsSwizzleAndDeswizzle()
    {
        // A 2D-tiled 32×32 RGBA8 surface whose linear bytes vary, so a misplaced texel shows.
        var texture = new Texture { Dim = GX2SurfaceDim.Dim2D, Width = 32, Height = 32, Depth = 1, MipCount = 1, Format = GX2SurfaceFormat.TCS_R8_G8_B8_A8_UNorm, TileMode = GX2TileMode.Mode2dTiledThin1 };
        Assert.Equal(32u * 32 * 4, TextureLevels.Info(texture, 0).Size);
        texture.Data = new byte[32 * 32 * 4];
        var rows = Enumerable.Range(0, 32 * 32 * 4).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        TextureLevels.Swizzle(texture, 0, 0, rows);
        // In a 32-bit micro tile, elements 4 to 7 are the first four texels of row 1.
        Assert.Equal(rows[128..144], texture.Data.Value.ToArray()[16..32]);
        Assert.Equal(rows, TextureLevels.Deswizzle(texture, 0));

        // A thick 3D surface: four slices share each tile, so a wrong slice offset lets later
        // slices overwrite earlier ones.
        foreach (var mode in new[] { GX2TileMode.Mode1dTiledThick, GX2TileMode.Mode2dTiledThick })
        {
            var volume = new Texture { Dim = GX2SurfaceDim.Dim3D, Width = 64, Height = 64, Depth = 8, MipCount = 1, Format = GX2SurfaceFormat.TCS_R8_G8_B8_A8_UNorm, TileMode = mode };
            volume.Data = new byte[TextureLevels.Info(volume, 0).Size];
            var slices = Enumerable.Range(0, 8).Select(s => Enumerable.Range(0, 64 * 64 * 4).Select(i => (byte)(i * 7 + i / 256 + s * 31)).ToArray()).ToArray();
            for (var s = 0; s < 8; s++)
                TextureLevels.Swizzle(volume, 0, s, slices[s]);
            for (var s = 0; s < 8; s++)
                Assert.Equal(slices[s], TextureLevels.Deswizzle(volume, 0, s));
        }
    }

    [Fact]
    public void UnsupportedAndForeignFilesAreRejected()
    {
        Assert.Throws<BfresUnsupportedException>(() => BfresFile.Read("MCPK\x01\0\0\0"u8.ToArray()));
        // Throws checks the exact type, so the subclass BfresUnsupportedException would not pass.
        Assert.Throws<BfresFormatException>(() => BfresFile.Read("PK\x03\x04 not a bfres file at all"u8.ToArray()));
    }
}
