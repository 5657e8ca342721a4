// Part of ProbeSim, the stand-in for the ICD / ES-Link / HR10M probes (see Program.cs).
// Reads a Prot\<type>.prot file, the same the host's CommunicationDLL loads, and codes frames
// from the probe's side: it decodes the send parameters and encodes the receive parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ProbeSim
{
    class ProtPara
    {
        public string Name;
        public int Length;
        public byte Fill;
        public bool BigEndian;
    }

    class ProtFunction
    {
        public int Code;
        public string Name;
        public List<ProtPara> Send = new List<ProtPara>();
        public List<ProtPara> Receive = new List<ProtPara>();
    }

    /// <summary>The parameters of one request: numbers (1, 2 or 4 bytes) and byte strings by name.</summary>
    class Request
    {
        public readonly Dictionary<string, uint> Numbers = new Dictionary<string, uint>();
        public readonly Dictionary<string, byte[]> Bytes = new Dictionary<string, byte[]>();
        /// <summary>The fill bytes of the "-" parameters, in order.</summary>
        public readonly List<byte[]> Unnamed = new List<byte[]>();

        public uint U(string name) { return Numbers.TryGetValue(name, out uint v) ? v : 0; }
        public byte[] B(string name) { return Bytes.TryGetValue(name, out byte[] v) ? v : new byte[0]; }
    }

    class ProtFile
    {
        public const int RestOfData = -40000;
        public uint TypeId;
        public string DeviceName;
        public byte[] Marker;
        public int Overhead;
        readonly Dictionary<int, ProtFunction> by_code = new Dictionary<int, ProtFunction>();
        readonly Dictionary<string, ProtFunction> by_name = new Dictionary<string, ProtFunction>();

        public static ProtFile Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            XElement device = root.Element("device");
            ProtFile p = new ProtFile();
            p.DeviceName = (string)device.Element("name")?.Attribute("value");
            p.TypeId = Number((string)device.Element("typeid")?.Attribute("value"));
            XElement send = device.Element("send_frame");
            p.Marker = Hex((string)send.Elements("part").First().Attribute("value"));
            // The length part's value is what the frame adds around the data field.
            p.Overhead = Hex((string)send.Elements("part").Skip(1).First().Attribute("value"))[0];
            foreach (XElement f in root.Element("functions").Elements("function"))
            {
                ProtFunction fn = new ProtFunction { Code = (int)Number((string)f.Attribute("code")), Name = (string)f.Attribute("name") };
                fn.Send = Paras(f.Element("send"));
                fn.Receive = Paras(f.Element("receive"));
                p.by_code[fn.Code] = fn;
                p.by_name[fn.Name] = fn;
            }
            return p;
        }

        static List<ProtPara> Paras(XElement decl)
        {
            if (decl == null)
            {
                return new List<ProtPara>();
            }
            return decl.Elements("para").Select(e => new ProtPara
            {
                Name = (string)e.Attribute("name"),
                Length = (int)Number((string)e.Attribute("length")),
                Fill = (byte)Number((string)e.Attribute("fill")),
                BigEndian = Number((string)e.Attribute("endian")) == 1,
            }).ToList();
        }

        public static uint Number(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((uint)int.Parse(text, CultureInfo.InvariantCulture));
        }

        static byte[] Hex(string text)
        {
            text = (text ?? "").Trim();
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }

        public ProtFunction Find(int code) { return by_code.TryGetValue(code, out ProtFunction f) ? f : null; }
        public ProtFunction Find(string name) { return by_name[name]; }

        /// <summary>Decodes a request's data field by the function's send parameters.</summary>
        public Request Decode(ProtFunction fn, byte[] data)
        {
            Request r = new Request();
            int pos = 0;
            foreach (ProtPara p in fn.Send)
            {
                if (p.Length < 0)
                {
                    continue;
                }
                int length = p.Length == 0 ? data.Length - pos : Math.Min(p.Length, data.Length - pos);
                byte[] bytes = new byte[Math.Max(0, length)];
                Array.Copy(data, pos, bytes, 0, bytes.Length);
                pos += bytes.Length;
                if (p.Name == "-")
                {
                    r.Unnamed.Add(bytes);
                    continue;
                }
                r.Bytes[p.Name] = bytes;
                if (p.Length >= 1 && p.Length <= 4)
                {
                    byte[] le = (byte[])bytes.Clone();
                    if (p.BigEndian) Array.Reverse(le);
                    uint v = 0;
                    for (int i = le.Length - 1; i >= 0; --i) v = (v << 8) | le[i];
                    r.Numbers[p.Name] = v;
                }
            }
            return r;
        }

        /// <summary>Encodes a reply's data field by the function's receive parameters; values are uint, int or byte[].</summary>
        public byte[] Encode(ProtFunction fn, IDictionary<string, object> values)
        {
            List<byte> data = new List<byte>();
            foreach (ProtPara p in fn.Receive)
            {
                if (p.Length == 0)
                {
                    continue; // the host copies these from its request
                }
                if (p.Name == "-")
                {
                    data.AddRange(Enumerable.Repeat(p.Fill, Math.Max(0, p.Length)));
                    continue;
                }
                values.TryGetValue(p.Name, out object v);
                if (p.Length == RestOfData)
                {
                    data.AddRange(v as byte[] ?? new byte[0]);
                    continue;
                }
                byte[] bytes = new byte[p.Length];
                if (v is byte[] raw)
                {
                    Array.Copy(raw, bytes, Math.Min(raw.Length, bytes.Length));
                }
                else
                {
                    ulong n = v == null ? 0 : unchecked((ulong)Convert.ToInt64(v));
                    for (int i = 0; i < bytes.Length; ++i) bytes[i] = (byte)(n >> (8 * i));
                    if (p.BigEndian) Array.Reverse(bytes);
                }
                data.AddRange(bytes);
            }
            return data.ToArray();
        }

        public byte[] Frame(int code, byte[] data)
        {
            int length = data.Length + Overhead;
            List<byte> f = new List<byte>(Marker);
            f.Add((byte)(length >> 8)); f.Add((byte)length);
            f.Add((byte)(code >> 8)); f.Add((byte)code);
            f.AddRange(data);
            uint sum = 0;
            foreach (byte b in f) sum += b;
            f.Add((byte)(sum >> 8)); f.Add((byte)sum);
            return f.ToArray();
        }

        /// <summary>Reads one frame; null at the end of the stream. Bad checksums give code -1.</summary>
        public byte[] ReadFrame(Stream s, out int code)
        {
            code = -1;
            byte[] head = new byte[6];
            if (!ReadFull(s, head, 0, 6)) return null;
            while (!head.Take(4).SequenceEqual(Marker))
            {
                Array.Copy(head, 1, head, 0, 5);
                if (!ReadFull(s, head, 5, 1)) return null;
            }
            int length = (head[4] << 8) | head[5];
            if (length < Overhead) return new byte[0];
            byte[] frame = new byte[length];
            head.CopyTo(frame, 0);
            if (!ReadFull(s, frame, 6, length - 6)) return null;
            uint sum = 0;
            for (int i = 0; i < length - 2; ++i) sum += frame[i];
            if ((ushort)sum == ((frame[length - 2] << 8) | frame[length - 1]))
            {
                code = (frame[6] << 8) | frame[7];
            }
            byte[] data = new byte[length - Overhead];
            Array.Copy(frame, 8, data, 0, data.Length);
            return data;
        }

        static bool ReadFull(Stream s, byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buf, offset, count);
                if (n <= 0) return false;
                offset += n; count -= n;
            }
            return true;
        }
    }
}
