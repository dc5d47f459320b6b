using System.Runtime.InteropServices;
using System.Text;

namespace CylaVel;

/// <summary>
/// The small SQL surface DurableNamespaceIndex needs, over the SQLite that Windows ships as
/// winsqlite3.dll (under Mono, CylaVel.exe.config maps that name to the system's libsqlite3).
/// Values are always bound as parameters ("?"); every row comes back as strings.
/// </summary>
internal sealed class WindowsNamespaceDb : IDisposable
{
    private const string Library = "winsqlite3";
    private const int Ok = 0, Row = 100, Done = 101;
    private static readonly IntPtr Transient = new(-1);
    private readonly object _gate = new();
    private IntPtr _db;
    private int _depth;

    public WindowsNamespaceDb(string path)
    {
        // Read-write, create, full mutex.
        var code = sqlite3_open_v2(Utf8(path), out _db, 0x2 | 0x4 | 0x10000, IntPtr.Zero);
        if (code != Ok)
        {
            var message = _db == IntPtr.Zero ? "SQLite open failed" : Error();
            sqlite3_close_v2(_db);
            throw new IOException(message);
        }
        Rows("PRAGMA journal_mode=WAL");
        Rows("PRAGMA synchronous=FULL");
    }

    public List<string[]> Rows(string sql, params object?[] args)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_db == IntPtr.Zero, this);
            Check(sqlite3_prepare_v2(_db, Utf8(sql), -1, out var statement, IntPtr.Zero));
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    var index = i + 1;
                    Check(args[i] switch
                    {
                        null => sqlite3_bind_null(statement, index),
                        string text => sqlite3_bind_text(statement, index, Utf8(text), -1, Transient),
                        long number => sqlite3_bind_int64(statement, index, number),
                        int number => sqlite3_bind_int64(statement, index, number),
                        bool flag => sqlite3_bind_int64(statement, index, flag ? 1 : 0),
                        _ => throw new ArgumentException("Unsupported SQL parameter type", nameof(args))
                    });
                }
                var rows = new List<string[]>();
                while (true)
                {
                    var step = sqlite3_step(statement);
                    if (step == Done) return rows;
                    if (step != Row) Check(step);
                    var row = new string[sqlite3_column_count(statement)];
                    for (var column = 0; column < row.Length; column++)
                    {
                        var text = sqlite3_column_text(statement, column);
                        row[column] = FromUtf8(text, sqlite3_column_bytes(statement, column));
                    }
                    rows.Add(row);
                }
            }
            finally { sqlite3_finalize(statement); }
        }
    }

    /// <summary>
    /// Runs body atomically; a nested call joins the outer transaction.
    /// </summary>
    public void Transaction(Action body)
    {
        lock (_gate)
        {
            if (_depth++ == 0) Rows("BEGIN IMMEDIATE");
            try
            {
                body();
                if (_depth == 1) Rows("COMMIT");
            }
            catch
            {
                if (_depth == 1) Rows("ROLLBACK");
                throw;
            }
            finally { _depth--; }
        }
    }

    private void Check(int code)
    {
        if (code != Ok) throw new IOException("SQLite error " + code + ": " + Error());
    }

    private string Error() => FromUtf8(sqlite3_errmsg(_db), -1);

    private static byte[] Utf8(string value) => Encoding.UTF8.GetBytes(value + "\0");

    private static string FromUtf8(IntPtr text, int length)
    {
        if (text == IntPtr.Zero) return "";
        if (length < 0) { length = 0; while (Marshal.ReadByte(text, length) != 0) length++; }
        var bytes = new byte[length];
        Marshal.Copy(text, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_db == IntPtr.Zero) return;
            sqlite3_close_v2(_db);
            _db = IntPtr.Zero;
        }
    }

    [DllImport(Library)] private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
    [DllImport(Library)] private static extern int sqlite3_close_v2(IntPtr db);
    [DllImport(Library)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr statement, IntPtr tail);
    [DllImport(Library)] private static extern int sqlite3_bind_null(IntPtr statement, int index);
    [DllImport(Library)] private static extern int sqlite3_bind_text(IntPtr statement, int index, byte[] text, int bytes, IntPtr destructor);
    [DllImport(Library)] private static extern int sqlite3_bind_int64(IntPtr statement, int index, long value);
    [DllImport(Library)] private static extern int sqlite3_step(IntPtr statement);
    [DllImport(Library)] private static extern int sqlite3_column_count(IntPtr statement);
    [DllImport(Library)] private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);
    [DllImport(Library)] private static extern int sqlite3_column_bytes(IntPtr statement, int column);
    [DllImport(Library)] private static extern int sqlite3_finalize(IntPtr statement);
    [DllImport(Library)] private static extern IntPtr sqlite3_errmsg(IntPtr db);
}
