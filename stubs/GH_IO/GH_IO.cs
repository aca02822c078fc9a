// Stand-in for GH_IO (the host program): not the real product; only the members DaltaLor calls.
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using GH_IO.Serialization;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetInt32(string name, int value);
        void SetBoolean(string name, bool value);
        void SetDouble(string name, double value);
        void SetGuid(string name, Guid value);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string name);
        int GetInt32(string name);
        bool GetBoolean(string name);
        double GetDouble(string name);
        Guid GetGuid(string name);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ChunkExists(string name);
        IReadOnlyList<GH_IReader> Chunks { get; }
        string ChunkName { get; }
    }

    /// <summary>A named node of values and child chunks; saved as XML (text or its UTF-8 bytes).</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();
        public GH_Chunk(string name, int index = -1) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }
        public string ChunkName => Name;
        public IReadOnlyList<GH_IReader> Chunks => _chunks;

        public void SetString(string name, string value) => _items[name] = value ?? string.Empty;
        public void SetInt32(string name, int value) => _items[name] = value.ToString(CultureInfo.InvariantCulture);
        public void SetBoolean(string name, bool value) => _items[name] = value ? "true" : "false";
        public void SetDouble(string name, double value) => _items[name] = value.ToString("R", CultureInfo.InvariantCulture);
        public void SetGuid(string name, Guid value) => _items[name] = value.ToString("D");
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            _chunks.RemoveAll(c => c.Name == name && c.Index == index);
            var chunk = new GH_Chunk(name, index);
            _chunks.Add(chunk);
            return chunk;
        }

        public bool ItemExists(string name) => _items.ContainsKey(name);
        private string Item(string name) => _items.TryGetValue(name, out var v) ? v : throw new KeyNotFoundException("Chunk item '" + name + "' does not exist.");
        public string GetString(string name) => Item(name);
        public int GetInt32(string name) => int.Parse(Item(name), CultureInfo.InvariantCulture);
        public bool GetBoolean(string name) => Item(name) == "true";
        public double GetDouble(string name) => double.Parse(Item(name), CultureInfo.InvariantCulture);
        public Guid GetGuid(string name) => Guid.Parse(Item(name));
        public GH_IReader FindChunk(string name) => _chunks.FirstOrDefault(c => c.Name == name);
        public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);
        public bool ChunkExists(string name) => _chunks.Any(c => c.Name == name);

        internal XElement ToXml()
        {
            var e = new XElement("chunk", new XAttribute("name", Name), new XAttribute("index", Index));
            foreach (var item in _items) e.Add(new XElement("item", new XAttribute("name", item.Key), item.Value));
            foreach (var chunk in _chunks) e.Add(chunk.ToXml());
            return e;
        }

        internal void FromXml(XElement e)
        {
            _items.Clear();
            _chunks.Clear();
            foreach (var item in e.Elements("item")) _items[(string)item.Attribute("name")] = item.Value;
            foreach (var child in e.Elements("chunk"))
            {
                var chunk = new GH_Chunk((string)child.Attribute("name"), (int)child.Attribute("index"));
                chunk.FromXml(child);
                _chunks.Add(chunk);
            }
        }
    }

    public class GH_LooseChunk : GH_Chunk
    {
        public GH_LooseChunk(string name) : base(name) { }
        /// <summary>
        /// The XML written here (chunk elements with name and index attributes, and item elements
        /// holding every value as invariant text) is this stub's own layout, not the archive format
        /// that GH_IO writes, so the text is not interchangeable with GH_IO's XML.
        /// </summary>
        public string Serialize_Xml() => new XDocument(ToXml()).ToString();
        public void Deserialize_Xml(string xml) => FromXml(XDocument.Parse(xml).Root);
        /// <summary>
        /// The binary form here is just the UTF-8 bytes of the XML text, whereas GH_IO writes its
        /// own binary archive format, so bytes from one cannot be read by the other.
        /// </summary>
        public byte[] Serialize_Binary() => Encoding.UTF8.GetBytes(Serialize_Xml());
        public void Deserialize_Binary(byte[] data) => Deserialize_Xml(Encoding.UTF8.GetString(data));
    }
}
