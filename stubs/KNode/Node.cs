/*
 * Replacement for the outside KNode library, which is not in this repo: a protocol tree built
 * from its text, and the nodes it encodes and decodes.
 * Tree text, entries split by ';': the hash; the first id; the names, which take the ids first,
 * first + 1, ... in order; an empty entry; then one definition per name in the same order, each a
 * list of ids ended by an empty entry; ':' at the end. A definition that starts with an id below
 * the first id is a value type: 1 byte, whose named values follow as ids and count 0, 1, ...;
 * 5 long; 9 string. Any other definition lists a node's fields, a node-typed field being a
 * sub-node; 11 there makes the next field a list of such nodes.
 * Bytes: the node's id as a short, then its fields in definition order as BinaryWriter writes
 * them, a list as its count and then its nodes. The string form holds those bytes one char each.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace KNode
{
    public class Node
    {
        private const int ByteType = 1, LongType = 5, StringType = 9, ListMark = 11;

        private class Tree
        {
            public string Hash;
            public int FirstId;
            public readonly List<string> Names = new List<string>();
            public readonly List<List<int>> Definitions = new List<List<int>>();

            public List<int> Definition(string pName)
            {
                int index = Names.IndexOf(pName);
                if (index < 0)
                    throw new KeyNotFoundException("Not in the protocol tree: " + pName);
                return Definitions[index];
            }
        }

        private Tree _Tree;
        private readonly Dictionary<string, object> _Fields = new Dictionary<string, object>();

        public string Name { get; private set; }
        public string Hash { get { return _Tree.Hash; } }

        private Node(Tree pTree, string pName)
        {
            _Tree = pTree;
            Name = pName;
        }

        public static explicit operator Node(string pTreeText)
        {
            return new Node(Parse(pTreeText), null);
        }

        private static Tree Parse(string pTreeText)
        {
            string[] entries = pTreeText.Split(';');
            var tree = new Tree { Hash = entries[0], FirstId = int.Parse(entries[1]) };
            int i = 2;
            while (entries[i] != "")
                tree.Names.Add(entries[i++]);
            foreach (string name in tree.Names)
            {
                var definition = new List<int>();
                while (entries[++i] != "")
                    definition.Add(int.Parse(entries[i]));
                tree.Definitions.Add(definition);
            }
            return tree;
        }

        public void UpdateTree(string pTreeText)
        {
            _Tree = Parse(pTreeText);
        }

        public Node CopyRef(string pName)
        {
            _Tree.Definition(pName);
            return new Node(_Tree, pName);
        }

        public void Add(string pName, object pValue)
        {
            _Fields[pName] = pValue;
        }

        public T Get<T>(string pName)
        {
            return (T)_Fields[pName];
        }

        public Node this[string pName]
        {
            get { return Get<Node>(pName); }
        }

        public int GetValue(string pField, string pValueName)
        {
            return _Tree.Definition(pField).IndexOf(_Tree.Names.IndexOf(pValueName) + _Tree.FirstId) - 1;
        }

        public Dictionary<string, string> ToStringDictionary(ArrayList pNodes)
        {
            return pNodes.Cast<Node>().ToDictionary(node => node.Get<string>("KEY"), node => node.Get<string>("VALUE"));
        }

        public byte[] GetBytes(Node pNode)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((short)(_Tree.Names.IndexOf(pNode.Name) + _Tree.FirstId));
            Write(writer, pNode);
            return stream.ToArray();
        }

        public string GetString(Node pNode)
        {
            return Encoding.Latin1.GetString(GetBytes(pNode));
        }

        public Node Read(byte[] pData)
        {
            var reader = new BinaryReader(new MemoryStream(pData));
            return Read(reader, _Tree.Names[reader.ReadInt16() - _Tree.FirstId]);
        }

        public Node Read(string pData, int pOffset)
        {
            return Read(Encoding.Latin1.GetBytes(pData.Substring(pOffset)));
        }

        private void Write(BinaryWriter pWriter, Node pNode)
        {
            List<int> definition = _Tree.Definition(pNode.Name);
            for (int i = 0; i < definition.Count; i++)
            {
                bool isList = definition[i] == ListMark;
                string name = _Tree.Names[definition[isList ? ++i : i] - _Tree.FirstId];
                pNode._Fields.TryGetValue(name, out object value);
                if (!isList)
                {
                    WriteField(pWriter, name, value);
                    continue;
                }
                var nodes = (ArrayList)value ?? new ArrayList();
                pWriter.Write(nodes.Count);
                foreach (Node node in nodes)
                    Write(pWriter, node);
            }
        }

        private void WriteField(BinaryWriter pWriter, string pName, object pValue)
        {
            switch (_Tree.Definition(pName).FirstOrDefault())
            {
                case ByteType: pWriter.Write(System.Convert.ToByte(pValue ?? 0)); break;
                case LongType: pWriter.Write(System.Convert.ToInt64(pValue ?? 0)); break;
                case StringType: pWriter.Write((string)pValue ?? ""); break;
                default: Write(pWriter, (Node)pValue ?? new Node(_Tree, pName)); break;
            }
        }

        private Node Read(BinaryReader pReader, string pName)
        {
            var node = new Node(_Tree, pName);
            List<int> definition = _Tree.Definition(pName);
            for (int i = 0; i < definition.Count; i++)
            {
                bool isList = definition[i] == ListMark;
                string name = _Tree.Names[definition[isList ? ++i : i] - _Tree.FirstId];
                if (!isList)
                {
                    node._Fields[name] = ReadField(pReader, name);
                    continue;
                }
                var nodes = new ArrayList();
                for (int count = pReader.ReadInt32(); count > 0; count--)
                    nodes.Add(Read(pReader, name));
                node._Fields[name] = nodes;
            }
            return node;
        }

        private object ReadField(BinaryReader pReader, string pName)
        {
            switch (_Tree.Definition(pName).FirstOrDefault())
            {
                case ByteType: return pReader.ReadByte();
                case LongType: return pReader.ReadInt64();
                case StringType: return pReader.ReadString();
                default: return Read(pReader, pName);
            }
        }
    }
}
