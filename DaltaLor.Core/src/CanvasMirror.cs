/*
 * Options for canvas mirroring: how much is mirrored and whether updates run manually or
 * automatically.
 */
using System.IO.Compression;
namespace DaltaLor.Core;
public enum CanvasMirrorScope { Off, DaltaLorOnly, FullDefinition }
public enum CanvasMirrorUpdateMode { Manual, Automatic }
