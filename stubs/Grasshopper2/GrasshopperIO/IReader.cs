// Stand-in for GrasshopperIO's reader: a node of a saved document, read item by item and node by
// node. Chunk is the in-memory node that the stand-in's writer fills.
namespace GrasshopperIO;

public interface IReader
{
    bool HasItem(string name);
    bool HasNode(string name);
    IReader FindReader(string name);

    string String(string name);
    bool Boolean(string name);
    int Integer32(string name);
    double Number64(string name);
    int[] Integer32Array(string name);
    byte[] Integer8Array(string name);
}
