using System;

namespace MeldaLin.Plugins;

/// <summary>
/// A plugin failed to load.
/// </summary>
public sealed class PluginLoadException(string message, Exception? inner = null) : Exception(message, inner);
