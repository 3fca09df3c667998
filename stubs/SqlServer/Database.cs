// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on an SQLite file.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

class ResultSet
{
    public string[] Names;
    public Kind[] Kinds;
    public List<object[]> Rows = new();
}

class Result
{
    public List<ResultSet> Sets = new();
    public int Affected;
}

/// <summary>
/// One database: an SQLite file attached as schema dbo to a connection that every session of
/// that database shares, one batch at a time. Results are read whole before they are sent, so
/// a client may write through a second connection while it still reads the first.
/// </summary>
class Database
{
    static readonly Dictionary<string, Database> open = new(StringComparer.OrdinalIgnoreCase);
    readonly SqliteConnection connection;

    Database(string file)
    {
        connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var attach = connection.CreateCommand();
        attach.CommandText = "ATTACH DATABASE @file AS dbo";
        attach.Parameters.AddWithValue("@file", file);
        attach.ExecuteNonQuery();
    }

    public static Database Open(string folder, string name)
    {
        lock (open)
        {
            if (!open.TryGetValue(name, out var db))
                open[name] = db = new Database(Path.Combine(folder, Path.GetFileName(name) + ".db"));
            return db;
        }
    }

    /// <summary>
    /// The few T-SQL forms SQLite lacks: TRY_CAST, (max) sizes, and character columns that
    /// compare without regard to case, as SQL Server's default collation does.
    /// </summary>
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bTRY_CAST\s*\(", "CAST(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(sql, @"\bCREATE\s+TABLE\b", RegexOptions.IgnoreCase))
            sql = Regex.Replace(sql, @"\bn?(var)?char\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
        return sql;
    }

    /// <summary>
    /// A column's kind from its declared type; an expression has none (SQLite then names the
    /// value's storage class), so its first non-null value decides.
    /// </summary>
    static Kind KindOf(string declared, object sample)
    {
        string t = declared.ToUpperInvariant();
        if (t is "" or "INTEGER" or "REAL" or "TEXT" or "BLOB")
            t = sample switch { long => "BIGINT", double => "FLOAT", byte[] => "BINARY", _ => "CHAR" };
        if (t.Contains("CHAR") || t.Contains("TEXT")) return Kind.Text;
        if (t.Contains("BIN") || t.Contains("IMAGE")) return Kind.Binary;
        if (t.Contains("DATE")) return Kind.DateTime;
        if (t.Contains("BIGINT")) return Kind.Int8;
        if (t.Contains("SMALLINT")) return Kind.Int2;
        if (t.Contains("TINYINT")) return Kind.Int1;
        if (t.Contains("INT")) return Kind.Int4;
        if (t == "BIT") return Kind.Bit;
        return Kind.Float;
    }

    public Result Run(string sql, List<SqliteParameter> parameters)
    {
        lock (this)
        {
            using var command = connection.CreateCommand();
            command.CommandText = Translate(sql);
            command.Parameters.AddRange(parameters);
            using var reader = command.ExecuteReader();
            var result = new Result();
            do
            {
                if (reader.FieldCount == 0) continue;
                int columns = reader.FieldCount;
                var set = new ResultSet { Names = new string[columns], Kinds = new Kind[columns] };
                var declared = Enumerable.Range(0, columns).Select(reader.GetDataTypeName).ToArray();
                while (reader.Read())
                {
                    var row = new object[columns];
                    reader.GetValues(row);
                    set.Rows.Add(row);
                }
                for (int i = 0; i < columns; i++)
                {
                    set.Names[i] = reader.GetName(i);
                    object sample = set.Rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull);
                    set.Kinds[i] = KindOf(declared[i], sample);
                }
                result.Sets.Add(set);
            } while (reader.NextResult());
            result.Affected = reader.RecordsAffected;
            return result;
        }
    }
}
