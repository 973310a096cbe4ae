// Stand-in for GH_IO.Serialization, Grasshopper's archive format: named, indexed items in nested chunks. Objects
// write into a GH_IWriter and read from a GH_IReader; GH_LooseChunk is both, held in memory, as the host hands it in.
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        string Name { get; }
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetInt32(string itemName, int itemIndex, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetByteArray(string itemName, byte[] itemValue);
    }

    public interface GH_IReader
    {
        string Name { get; }
        bool ChunkExists(string name);
        bool ChunkExists(string name, int index);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ItemExists(string itemName);
        bool ItemExists(string itemName, int itemIndex);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        int GetInt32(string itemName, int itemIndex);
        bool TryGetInt32(string itemName, ref int value);
        double GetDouble(string itemName);
        string GetString(string itemName);
        byte[] GetByteArray(string itemName);
    }

    /// <summary>A chunk held in memory, written and read alike. Item and chunk names are not case-sensitive.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<(string, int), object> items = new();
        private readonly Dictionary<(string, int), GH_LooseChunk> chunks = new();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        private static (string, int) Key(string name, int index) => (name.ToLowerInvariant(), index);

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index) => chunks[Key(name, index)] = new GH_LooseChunk(name);

        public void SetBoolean(string itemName, bool itemValue) => items[Key(itemName, -1)] = itemValue;
        public void SetInt32(string itemName, int itemValue) => items[Key(itemName, -1)] = itemValue;
        public void SetInt32(string itemName, int itemIndex, int itemValue) => items[Key(itemName, itemIndex)] = itemValue;
        public void SetDouble(string itemName, double itemValue) => items[Key(itemName, -1)] = itemValue;
        public void SetString(string itemName, string itemValue) => items[Key(itemName, -1)] = itemValue;
        public void SetByteArray(string itemName, byte[] itemValue) => items[Key(itemName, -1)] = itemValue;

        public bool ChunkExists(string name) => ChunkExists(name, -1);
        public bool ChunkExists(string name, int index) => chunks.ContainsKey(Key(name, index));
        public GH_IReader FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader FindChunk(string name, int index) => chunks.TryGetValue(Key(name, index), out var chunk) ? chunk : null;

        public bool ItemExists(string itemName) => ItemExists(itemName, -1);
        public bool ItemExists(string itemName, int itemIndex) => items.ContainsKey(Key(itemName, itemIndex));

        private T Get<T>(string itemName, int itemIndex)
        {
            if (!items.TryGetValue(Key(itemName, itemIndex), out var value))
                throw new KeyNotFoundException($"Item '{itemName}' ({itemIndex}) not found in chunk '{Name}'.");
            if (value is not T typed)
                throw new InvalidCastException($"Item '{itemName}' in chunk '{Name}' is a {value.GetType().Name}, not a {typeof(T).Name}.");
            return typed;
        }

        public bool GetBoolean(string itemName) => Get<bool>(itemName, -1);
        public int GetInt32(string itemName) => Get<int>(itemName, -1);
        public int GetInt32(string itemName, int itemIndex) => Get<int>(itemName, itemIndex);
        public double GetDouble(string itemName) => Get<double>(itemName, -1);
        public string GetString(string itemName) => Get<string>(itemName, -1);
        public byte[] GetByteArray(string itemName) => Get<byte[]>(itemName, -1);

        public bool TryGetInt32(string itemName, ref int value)
        {
            if (!items.TryGetValue(Key(itemName, -1), out var stored) || stored is not int typed) return false;
            value = typed;
            return true;
        }
    }
}
