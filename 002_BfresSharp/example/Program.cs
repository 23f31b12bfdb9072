using BfresSharp;
using BfresSharp.Container;
using BfresSharp.Text;

// Reads the BFRES file named on the command line and prints each model's material parameters as
// YAML, the text that ModelParamsYaml.Apply takes back after an edit.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: BfresExample <file.bfres>");
    return 1;
}

var file = BfresFile.Read(File.ReadAllBytes(args[0]));
// Wii U files store the parameter values big-endian, Switch files little-endian.
var bigEndian = file.Platform == BfresPlatform.WiiU;
foreach (var model in file.Models.Values)
    Console.Write(ModelParamsYaml.ToYaml(model, bigEndian: bigEndian));
return 0;
