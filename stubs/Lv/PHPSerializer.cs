// Stand-in for Lv's PHP serializer: PHP's serialize() format, with string lengths counted in bytes
// of the given encoding. Arrays come back as Hashtables.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Lv.PHP
{
    public static class PHPSerializer
    {
        /// <summary>Serializes null, ints, dictionaries (as PHP arrays) and anything else as a string.</summary>
        public static byte[] Serialize(object obj, Encoding encoding)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, obj, encoding);
            return encoding.GetBytes(sb.ToString());
        }

        private static void Write(StringBuilder sb, object obj, Encoding encoding)
        {
            // Booleans and doubles fall through to the string branch here, so true is written as
            // s:4:"True". PHP's serialize() writes them as b:1; and d:...; instead.
            if (obj == null)
                sb.Append("N;");
            else if (obj is int || obj is long)
                sb.Append("i:").Append(obj).Append(';');
            else if (obj is IDictionary)
            {
                IDictionary dict = (IDictionary)obj;
                sb.Append("a:").Append(dict.Count).Append(":{");
                foreach (DictionaryEntry kv in dict)
                {
                    Write(sb, kv.Key, encoding);
                    Write(sb, kv.Value, encoding);
                }
                sb.Append('}');
            }
            else
            {
                string s = obj.ToString();
                sb.Append("s:").Append(encoding.GetByteCount(s)).Append(":\"").Append(s).Append("\";");
            }
        }

        /// <summary>Reads one serialized value that must fill the whole data.</summary>
        public static object UnSerialize(byte[] data, Encoding encoding)
        {
            int pos = 0;
            object value = Read(data, ref pos, encoding);
            if (pos != data.Length)
                throw new FormatException("序列化数据后有多余内容:" + pos);
            return value;
        }

        private static object Read(byte[] data, ref int pos, Encoding encoding)
        {
            if (pos >= data.Length)
                throw new FormatException("序列化数据不完整");
            char type = (char)data[pos];
            if (type == 'N')
            {
                Expect(data, ref pos, "N;");
                return null;
            }
            Expect(data, ref pos, type + ":");
            switch (type)
            {
                case 'b':
                    return ReadUntil(data, ref pos, ';') == "1";
                case 'i':
                    long number = long.Parse(ReadUntil(data, ref pos, ';'), CultureInfo.InvariantCulture);
                    if (number >= int.MinValue && number <= int.MaxValue)
                        return (int)number;
                    return number;
                case 'd':
                    string d = ReadUntil(data, ref pos, ';');
                    if (d == "INF") return double.PositiveInfinity;
                    if (d == "-INF") return double.NegativeInfinity;
                    if (d == "NAN") return double.NaN;
                    return double.Parse(d, CultureInfo.InvariantCulture);
                case 's':
                    int length = int.Parse(ReadUntil(data, ref pos, ':'), CultureInfo.InvariantCulture);
                    Expect(data, ref pos, "\"");
                    if (length < 0 || pos + length > data.Length)
                        throw new FormatException("序列化数据不完整");
                    string s = encoding.GetString(data, pos, length);
                    pos += length;
                    Expect(data, ref pos, "\";");
                    return s;
                case 'a':
                    int count = int.Parse(ReadUntil(data, ref pos, ':'), CultureInfo.InvariantCulture);
                    Expect(data, ref pos, "{");
                    Hashtable hash = new Hashtable();
                    for (int i = 0; i < count; i++)
                    {
                        object key = Read(data, ref pos, encoding);
                        hash[key] = Read(data, ref pos, encoding);
                    }
                    Expect(data, ref pos, "}");
                    return hash;
            }
            throw new FormatException("未知的序列化类型:" + type);
        }

        private static string ReadUntil(byte[] data, ref int pos, char end)
        {
            int stop = Array.IndexOf(data, (byte)end, pos);
            if (stop < 0)
                throw new FormatException("序列化数据不完整");
            string text = Encoding.ASCII.GetString(data, pos, stop - pos);
            pos = stop + 1;
            return text;
        }

        private static void Expect(byte[] data, ref int pos, string text)
        {
            foreach (char c in text)
            {
                if (pos >= data.Length || data[pos] != c)
                    throw new FormatException("序列化数据格式错误:" + pos);
                pos++;
            }
        }
    }
}
