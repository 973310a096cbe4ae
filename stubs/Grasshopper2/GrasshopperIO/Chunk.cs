// Stand-in for GrasshopperIO's file nodes: one node of named items and named child nodes, kept in
// memory. A component's Store writes into a Chunk and its reader constructor reads the same Chunk
// back. A missing item throws, as reading a missing item from a file does.
namespace GrasshopperIO;

public sealed class Chunk : IReader, IWriter
{
    private readonly Dictionary<string, object> items = new();
    private readonly Dictionary<string, Chunk> nodes = new();

    public bool HasItem(string name) => items.ContainsKey(name);
    public bool HasNode(string name) => nodes.ContainsKey(name);

    public IReader FindReader(string name) =>
        nodes.TryGetValue(name, out var node) ? node : throw new KeyNotFoundException("No node named " + name);

    public IWriter CreateWriter(string name) => nodes[name] = new Chunk();

    private T Item<T>(string name) =>
        items.TryGetValue(name, out var value) ? (T)value : throw new KeyNotFoundException("No item named " + name);

    public string String(string name) => Item<string>(name);
    public bool Boolean(string name) => Item<bool>(name);
    public int Integer32(string name) => Item<int>(name);
    public double Number64(string name) => Item<double>(name);
    public int[] Integer32Array(string name) => (int[])Item<int[]>(name).Clone();
    public byte[] Integer8Array(string name) => (byte[])Item<byte[]>(name).Clone();

    public void String(string name, string value) => items[name] = value;
    public void Boolean(string name, bool value) => items[name] = value;
    public void Integer32(string name, int value) => items[name] = value;
    public void Number64(string name, double value) => items[name] = value;
    public void Integer32Array(string name, int[] value) => items[name] = value.Clone();
    public void Integer8Array(string name, byte[] value) => items[name] = value.Clone();
}
