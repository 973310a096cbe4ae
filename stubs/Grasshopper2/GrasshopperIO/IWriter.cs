// Stand-in for GrasshopperIO's writer: a node of a document being saved, written item by item.
namespace GrasshopperIO;

public interface IWriter
{
    IWriter CreateWriter(string name);

    void String(string name, string value);
    void Boolean(string name, bool value);
    void Integer32(string name, int value);
    void Number64(string name, double value);
    void Integer32Array(string name, int[] value);
    void Integer8Array(string name, byte[] value);
}
