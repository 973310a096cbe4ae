using GrasshopperIO;

namespace ZENTANOR.GH2.Methods;

/// <summary>
/// AutoHullStore (006's Methods/AutoHullStore.cs, built here too) persisted through GrasshopperIO: its
/// Write and Read make GH_IO's chunk calls, and the two classes below carry those calls onto
/// GrasshopperIO's nodes and items. An indexed item or chunk is named "name:index".
/// </summary>
internal static class AutoHullStoreIO
{
    internal static void Store(this AutoHullStore store, IWriter writer) => store.Write(new ChunkWriter(writer));

    internal static void Read(this AutoHullStore store, IReader reader) => store.Read(new ChunkReader(reader));
}

internal sealed class ChunkWriter(IWriter writer)
{
    public ChunkWriter CreateChunk(string name) => new(writer.CreateWriter(name));
    public ChunkWriter CreateChunk(string name, int index) => CreateChunk(name + ":" + index);
    public void SetInt32(string name, int value) => writer.Integer32(name, value);
    public void SetInt32(string name, int index, int value) => writer.Integer32(name + ":" + index, value);
    public void SetDouble(string name, double value) => writer.Number64(name, value);
    public void SetByteArray(string name, byte[] value) => writer.Integer8Array(name, value);
}

internal sealed class ChunkReader(IReader reader)
{
    public bool ChunkExists(string name) => reader.HasNode(name);
    /// <summary>Null when there is no such chunk, as GH_IO answers.</summary>
    public ChunkReader? FindChunk(string name) => reader.HasNode(name) ? new(reader.FindReader(name)) : null;
    public ChunkReader? FindChunk(string name, int index) => FindChunk(name + ":" + index);
    public int GetInt32(string name) => reader.Integer32(name);
    public int GetInt32(string name, int index) => reader.Integer32(name + ":" + index);
    public double GetDouble(string name) => reader.Number64(name);
    public byte[] GetByteArray(string name) => reader.Integer8Array(name);
}
