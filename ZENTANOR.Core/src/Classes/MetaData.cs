/*
 * Pairs a string key-value map with an ID that each new instance sets to a fresh GUID string.
 */
namespace ZENTANOR.Core.Classes;

public class MetaData
{
    public string ID { get; set; } = Guid.NewGuid().ToString();

    public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

    public MetaData()
    {

    }

    public MetaData(string key, string value)
    {
        Data.Add(key, value);
    }

}
