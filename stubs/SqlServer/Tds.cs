// Part of the SQL Server stand-in (see Program.cs): TDS 7.4 tokens written and parameters read.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Column kinds the stand-in sends, chosen from each column's declared type.</summary>
enum Kind { Text, Binary, Int1, Int2, Int4, Int8, Bit, Float, DateTime }

class TdsWriter
{
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime BaseDate = new(1900, 1, 1);
    readonly MemoryStream buffer = new();
    readonly BinaryWriter w;

    public TdsWriter()
    {
        w = new BinaryWriter(buffer, Encoding.Unicode);
    }

    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte b) => w.Write(b);
    public void Bytes(byte[] b) => w.Write(b);
    public void Int(int i) => w.Write(i);
    public void UShortBE(ushort v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }

    static void BVarChar(BinaryWriter b, string s)
    {
        b.Write((byte)s.Length);
        b.Write(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>Writes a token whose body starts with its 2-byte length.</summary>
    void Token(byte token, Action<BinaryWriter> body)
    {
        var part = new MemoryStream();
        body(new BinaryWriter(part));
        w.Write(token);
        w.Write((ushort)part.Length);
        w.Write(part.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Token(0xE3, b =>
    {
        b.Write(type);
        BVarChar(b, newValue);
        BVarChar(b, oldValue);
    });

    public void EnvChangeCollation() => Token(0xE3, b =>
    {
        b.Write((byte)7);
        b.Write((byte)Collation.Length); b.Write(Collation);
        b.Write((byte)0);
    });

    public void LoginAck() => Token(0xAD, b =>
    {
        b.Write((byte)1);
        b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(b, "SQL Server stand-in");
        b.Write(new byte[] { 16, 0, 0, 0 });
    });

    public void Error(string message) => Token(0xAA, b =>
    {
        b.Write(50000); // number
        b.Write((byte)1); // state
        b.Write((byte)16); // class: an error the caller gets as SqlException
        b.Write((ushort)message.Length); b.Write(Encoding.Unicode.GetBytes(message));
        b.Write((byte)0); // server
        b.Write((byte)0); // procedure
        b.Write(1); // line
    });

    public void Done(byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    public void Columns(ResultSet set)
    {
        w.Write((byte)0x81);
        w.Write((ushort)set.Names.Length);
        for (int i = 0; i < set.Names.Length; i++)
        {
            w.Write(0u); // user type
            w.Write((ushort)0x0001); // nullable
            switch (set.Kinds[i])
            {
                // Every text column is described as nvarchar(max) and every binary column as
                // varbinary(max), whatever size was declared; SQL Server sends the declared
                // length.
                case Kind.Text: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                default: w.Write((byte)0x26); w.Write(IntSize(set.Kinds[i])); break;
            }
            BVarChar(w, set.Names[i]);
        }
    }

    static byte IntSize(Kind kind) => kind switch { Kind.Bit or Kind.Int1 => 1, Kind.Int2 => 2, Kind.Int4 => 4, _ => 8 };

    public void Row(ResultSet set, object[] row)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < row.Length; i++)
        {
            object v = row[i];
            Kind kind = set.Kinds[i];
            if (kind == Kind.Text || kind == Kind.Binary)
            {
                if (v is DBNull) { w.Write(ulong.MaxValue); continue; }
                byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)data.Length);
                if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                w.Write(0);
                continue;
            }
            if (v is DBNull) { w.Write((byte)0); continue; }
            switch (kind)
            {
                case Kind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
                case Kind.DateTime:
                    DateTime d = v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                    int days = (int)Math.Floor((d - BaseDate).TotalDays);
                    // The time of day in 1/300 seconds; rounding up to midnight moves to the next day.
                    uint time = (uint)Math.Round((d - BaseDate.AddDays(days)).TotalMilliseconds * 0.3);
                    if (time == 300 * 86400) { days++; time = 0; }
                    w.Write((byte)8);
                    w.Write(days);
                    w.Write(time);
                    break;
                default:
                    long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    byte size = IntSize(kind);
                    w.Write(size);
                    w.Write(BitConverter.GetBytes(n), 0, size);
                    break;
            }
        }
    }
}

class TdsReader
{
    static readonly DateTime BaseDate = new(1900, 1, 1);
    readonly byte[] data;
    int pos;

    public TdsReader(byte[] data)
    {
        this.data = data;
    }

    public bool End => pos >= data.Length;
    public void Skip(int n) => pos += n;
    public byte Byte() => data[pos++];
    public ushort UShort() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }
    public uint UInt() { pos += 4; return BitConverter.ToUInt32(data, pos - 4); }
    byte[] Take(int n) { pos += n; return data[(pos - n)..pos]; }
    public string UnicodeRest() => Encoding.Unicode.GetString(Take(data.Length - pos));

    /// <summary>
    /// Reads one RPC parameter: its name, status and TYPE_INFO, then its value as SQLite takes it
    /// (integers as long, dates as text, strings, byte arrays; null for NULL).
    /// </summary>
    public object Parameter(out string name)
    {
        name = Encoding.Unicode.GetString(Take(Byte() * 2));
        Byte(); // status
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMEN
                {
                    Byte(); // max length
                    int length = Byte();
                    if (length == 0) return null;
                    byte[] v = Take(length);
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                    if (type == 0x6F) return DateText(v);
                    var wide = new byte[8];
                    v.CopyTo(wide, 0);
                    return BitConverter.ToInt64(wide);
                }
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
            case 0xEF: // NCHAR
            case 0xAF: // CHAR
            case 0xA5: // VARBINARY
            case 0xAD: // BINARY
                {
                    ushort max = UShort();
                    bool text = type != 0xA5 && type != 0xAD;
                    // The parameter's collation is skipped, and VARCHAR and CHAR are always
                    // decoded as Latin-1; SQL Server uses the code page of the given collation.
                    if (text) Skip(5); // collation
                    byte[] v = max == 0xFFFF ? Plp() : Short();
                    if (v == null || !text) return v;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
                }
            default:
                // Types such as decimal or uniqueidentifier throw here, although SQL Server
                // accepts them as parameters.
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not handled by the stand-in");
        }
    }

    byte[] Short()
    {
        ushort length = UShort();
        return length == 0xFFFF ? null : Take(length);
    }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(Take(8));
        if (total == ulong.MaxValue) return null;
        var value = new MemoryStream();
        for (uint chunk = UInt(); chunk != 0; chunk = UInt()) value.Write(Take((int)chunk));
        return value.ToArray();
    }

    static string DateText(byte[] v)
    {
        DateTime d = v.Length == 4
            ? BaseDate.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
            : BaseDate.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3));
        return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}
