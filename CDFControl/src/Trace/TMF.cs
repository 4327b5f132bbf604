using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CDFControl.Trace
{
    /// <summary>
    /// The messages of one message GUID, read from a .tmf file: the header
    /// line gives the module and the source file, each #typev line one message with its index,
    /// format and LEVEL=, FLAGS=, FUNC= values, and the { } block after it the arguments in the
    /// order their bytes follow each other in the event data.
    /// </summary>
    public class TMF
    {
        /// <summary>
        /// One #typev message and its arguments: number (10, 11, ...) and type name.
        /// </summary>
        private class TmfMessage
        {
            public int Line;
            public string Function;
            public string Level;
            public string Class;
            public string Format;
            public List<KeyValuePair<int, string>> Args = new List<KeyValuePair<int, string>>();
        }

        /// <summary>
        /// One argument read from the event data: its value (ulong for the integer types, or
        /// double, Guid, string) and its size in bytes.
        /// </summary>
        private struct ArgValue
        {
            public object Value;
            public int Size;
        }

        private Dictionary<int, TmfMessage> mMessages = new Dictionary<int, TmfMessage>();

        private string mModule = string.Empty;

        private string mSource = string.Empty;

        public TMF(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; private set; }

        /// <summary>
        /// The bytes of an ItemPtr argument and of a %p value: the log's pointer size, 4 or 8.
        /// When never set (0), the pointer size of this process is used.
        /// </summary>
        public int PointerSize { get; set; }

        /// <summary>
        /// The file the messages were last loaded from; null when they came from a stream or text.
        /// </summary>
        public string LocalFilePath { get; private set; }

        /// <summary>
        /// The number of messages loaded.
        /// </summary>
        public int Count { get { return mMessages.Count; } }

        /// <summary>
        /// Loads "&lt;guid&gt;.tmf" from the first of the ';'-separated folders that holds it;
        /// throws FileNotFoundException when none does.
        /// </summary>
        public void LoadFromPath(string path)
        {
            string fileName = string.Format("{0}.tmf", Guid.ToString());
            foreach (string folder in (path ?? string.Empty).Split(';'))
            {
                if (folder.Trim().Length == 0)
                {
                    continue;
                }

                string filePath = Path.Combine(folder.Trim(), fileName);
                if (File.Exists(filePath))
                {
                    LoadFromFile(filePath);
                    return;
                }
            }

            throw new FileNotFoundException(string.Format(Properties.Resources.TMF_Load_Fail, fileName, path), fileName);
        }

        /// <summary>
        /// LocalFilePath is set first, so a file that fails partway can still be cached.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            LocalFilePath = fileName;
            LoadFromString(File.ReadAllText(fileName));
        }

        /// <summary>
        /// Reads the stream from its position to its end and leaves it open, so the caller can
        /// still rewind and copy it.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                LoadFromString(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Adds the messages of the .tmf text; a message with an index already loaded replaces it.
        /// </summary>
        public void LoadFromString(string text)
        {
            TmfMessage message = null;
            bool inArgs = false;
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("//"))
                {
                    continue;
                }

                if (inArgs)
                {
                    // "name, ItemLong -- 12"
                    int dashes = line.IndexOf("--");
                    if (line.StartsWith("}"))
                    {
                        inArgs = false;
                    }
                    else if (dashes > 0)
                    {
                        string type = line.Substring(0, dashes);
                        type = type.Substring(type.LastIndexOf(',') + 1).Trim();
                        message.Args.Add(new KeyValuePair<int, string>(int.Parse(line.Substring(dashes + 2).Trim()), type));
                    }
                }
                else if (line.StartsWith("{"))
                {
                    inArgs = message != null;
                }
                else if (line.StartsWith("#typev"))
                {
                    // #typev session_c120 10 "%0Opened ..." //   LEVEL=... FLAGS=... FUNC=...
                    int open = line.IndexOf('"');
                    int close = line.LastIndexOf('"');
                    string[] head = line.Substring(0, open).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    message = new TmfMessage();
                    message.Format = line.Substring(open + 1, close - open - 1);
                    int digits = head[1].Length;
                    while (digits > 0 && char.IsDigit(head[1][digits - 1]))
                    {
                        digits--;
                    }

                    int.TryParse(head[1].Substring(digits), out message.Line);
                    Dictionary<string, string> values = ReadValues(line.Substring(close + 1));
                    values.TryGetValue("LEVEL", out message.Level);
                    values.TryGetValue("FLAGS", out message.Class);
                    values.TryGetValue("FUNC", out message.Function);
                    mMessages[int.Parse(head[2])] = message;
                }
                else
                {
                    // The header line: "<guid> <module> // SRC=<source file> MJ= MN="
                    string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    Guid guid;
                    if (words.Length > 1 && Guid.TryParse(words[0], out guid))
                    {
                        mModule = words[1];
                        string source;
                        if (ReadValues(line).TryGetValue("SRC", out source))
                        {
                            mSource = source;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The KEY=value words of a line; a value runs to the next blank.
        /// </summary>
        private static Dictionary<string, string> ReadValues(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string word in text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = word.IndexOf('=');
                if (equal > 0)
                {
                    values[word.Substring(0, equal)] = word.Substring(equal + 1);
                }
            }

            return values;
        }

        /// <summary>
        /// Fills the decoded columns and the formatted Message from the message with this index,
        /// reading its arguments from the first length bytes of data. Without such a message the
        /// columns are cleared and Message says the index (or, with no message loaded, the format)
        /// is unknown.
        /// </summary>
        public void Parse(int index, IntPtr data, uint length, ref DecodedEvent decodedEvent)
        {
            TmfMessage message;
            if (!mMessages.TryGetValue(index, out message))
            {
                decodedEvent.Module = null;
                decodedEvent.Source = null;
                decodedEvent.Line = 0;
                decodedEvent.Function = null;
                decodedEvent.Level = null;
                decodedEvent.Class = null;
                decodedEvent.Message = string.Format(Count > 0 ? Properties.Resources.Trace_Unknow_Index : Properties.Resources.Trace_Unknow_Format, index, Guid.ToString());
                return;
            }

            byte[] bytes = new byte[data == IntPtr.Zero ? 0 : length];
            if (bytes.Length > 0)
            {
                Marshal.Copy(data, bytes, 0, bytes.Length);
            }

            // The arguments are read in the order of the { } block; one that does not fit in the
            // data is left out and prints as nothing.
            Dictionary<int, ArgValue> args = new Dictionary<int, ArgValue>();
            int offset = 0;
            foreach (KeyValuePair<int, string> arg in message.Args)
            {
                ArgValue value;
                if (ReadArg(arg.Value, bytes, ref offset, out value))
                {
                    args[arg.Key] = value;
                }
            }

            decodedEvent.Module = mModule;
            decodedEvent.Source = mSource;
            decodedEvent.Line = message.Line;
            decodedEvent.Function = message.Function ?? string.Empty;
            decodedEvent.Level = message.Level ?? string.Empty;
            decodedEvent.Class = message.Class ?? string.Empty;
            decodedEvent.Message = Format(message.Format, args);
        }

        /// <summary>
        /// Reads one argument of the given type at offset and moves offset past it; false when its
        /// bytes run past the data (offset then moves to the end) or the type is unknown.
        /// </summary>
        private bool ReadArg(string type, byte[] bytes, ref int offset, out ArgValue value)
        {
            value = new ArgValue();
            int size;
            switch (type)
            {
                case "ItemChar":
                case "ItemUChar":
                    size = 1;
                    break;
                case "ItemShort":
                case "ItemUShort":
                    size = 2;
                    break;
                case "ItemLong":
                case "ItemULong":
                    size = 4;
                    break;
                case "ItemLongLong":
                case "ItemULongLong":
                case "ItemDouble":
                    size = 8;
                    break;
                case "ItemPtr":
                    size = PointerSize > 0 ? PointerSize : IntPtr.Size;
                    break;
                case "ItemGuid":
                    size = 16;
                    break;
                case "ItemString":
                case "ItemWString":
                    {
                        // Zero-ended; without the zero the string runs to the end of the data.
                        if (offset >= bytes.Length)
                        {
                            return false;
                        }

                        int charSize = type == "ItemString" ? 1 : 2;
                        int end = offset;
                        while (end + charSize <= bytes.Length && (bytes[end] != 0 || (charSize == 2 && bytes[end + 1] != 0)))
                        {
                            end += charSize;
                        }

                        value.Value = (charSize == 1 ? Encoding.Default : Encoding.Unicode).GetString(bytes, offset, end - offset);
                        offset = Math.Min(end + charSize, bytes.Length);
                        return true;
                    }
                default:
                    offset = bytes.Length;
                    return false;
            }

            if (offset + size > bytes.Length)
            {
                offset = bytes.Length;
                return false;
            }

            if (type == "ItemDouble")
            {
                value.Value = BitConverter.ToDouble(bytes, offset);
            }
            else if (type == "ItemGuid")
            {
                byte[] guid = new byte[16];
                Array.Copy(bytes, offset, guid, 0, 16);
                value.Value = new Guid(guid);
            }
            else
            {
                ulong number = 0;
                for (int i = size - 1; i >= 0; i--)
                {
                    number = (number << 8) | bytes[offset + i];
                }

                value.Value = number;
            }

            value.Size = size;
            offset += size;
            return true;
        }

        /// <summary>
        /// The format with "%%" as "%", "%0" as nothing and each "%N!spec!" (or bare "%N") as
        /// argument N printed by the printf spec.
        /// </summary>
        private static string Format(string format, Dictionary<int, ArgValue> args)
        {
            StringBuilder text = new StringBuilder();
            int i = 0;
            while (i < format.Length)
            {
                char c = format[i++];
                if (c != '%' || i >= format.Length)
                {
                    text.Append(c);
                }
                else if (format[i] == '%')
                {
                    text.Append('%');
                    i++;
                }
                else if (char.IsDigit(format[i]))
                {
                    int start = i;
                    while (i < format.Length && char.IsDigit(format[i]))
                    {
                        i++;
                    }

                    int number = int.Parse(format.Substring(start, i - start));
                    string spec = "s";
                    int close = i < format.Length && format[i] == '!' ? format.IndexOf('!', i + 1) : -1;
                    if (close > i)
                    {
                        spec = format.Substring(i + 1, close - i - 1);
                        i = close + 1;
                    }

                    ArgValue arg;
                    if (args.TryGetValue(number, out arg))
                    {
                        text.Append(FormatArg(arg, spec));
                    }
                }
                else
                {
                    text.Append(c);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// One argument printed by a printf spec: flags ('-' left-aligns, '0' fills with zeros),
        /// width, an ignored precision and size prefix (h, l, ll, I64, ...), then the conversion:
        /// d i (signed), u, x X (hex), c, p (hex over the pointer's bytes), s S and any other
        /// (the value as text).
        /// </summary>
        private static string FormatArg(ArgValue arg, string spec)
        {
            int i = 0;
            bool left = false;
            bool zero = false;
            while (i < spec.Length && "-0+# ".IndexOf(spec[i]) >= 0)
            {
                left |= spec[i] == '-';
                zero |= spec[i] == '0';
                i++;
            }

            int width = 0;
            while (i < spec.Length && char.IsDigit(spec[i]))
            {
                width = width * 10 + (spec[i++] - '0');
            }

            char conversion = spec.Length > 0 ? spec[spec.Length - 1] : 's';
            string text;
            bool numeric = arg.Value is ulong && "diuxXp".IndexOf(conversion) >= 0;
            if (arg.Value is ulong)
            {
                ulong number = (ulong)arg.Value;
                int shift = 64 - 8 * arg.Size;
                switch (conversion)
                {
                    case 'u':
                        text = number.ToString(CultureInfo.InvariantCulture);
                        break;
                    case 'x':
                        text = number.ToString("x");
                        break;
                    case 'X':
                        text = number.ToString("X");
                        break;
                    case 'p':
                        text = number.ToString("X" + (arg.Size * 2));
                        break;
                    case 'c':
                        text = ((char)number).ToString();
                        break;
                    default:
                        // Signed: the sign bit of the argument's own size extends to 64 bits.
                        text = (((long)number << shift) >> shift).ToString(CultureInfo.InvariantCulture);
                        break;
                }
            }
            else
            {
                text = Convert.ToString(arg.Value, CultureInfo.InvariantCulture);
            }

            if (text.Length >= width)
            {
                return text;
            }

            if (left)
            {
                return text.PadRight(width);
            }

            if (zero && numeric)
            {
                int sign = text.StartsWith("-") ? 1 : 0;
                return text.Substring(0, sign) + text.Substring(sign).PadLeft(width - sign, '0');
            }

            return text.PadLeft(width);
        }

        /// <summary>
        /// True exactly when no message format filled the event: Parse sets Module (at least
        /// to "") only from a message, and clears it when there is none.
        /// </summary>
        public static bool IsEventEmpty(DecodedEvent decodedEvent)
        {
            return decodedEvent.Module == null;
        }
    }
}
