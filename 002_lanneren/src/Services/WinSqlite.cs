/*
 * Runs one SQL query against a SQLite file through the system winsqlite3 library by P/Invoke and
 * returns every row as an array of strings. Query copies the database and its -wal file into a
 * fresh temp folder and opens the copy. It then prepares the statement and steps through the rows,
 * reading the requested number of columns as UTF-8 text. Nested finally blocks then finalize the
 * statement, close the database and delete the folder in that order, even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace lanneren.Services
{
    // Surowe C API systemowej winsqlite3.dll — bez paczki NuGet.
    internal static class WinSqlite
    {
        /// <summary>
        /// sqlite3_step returns this while a row is available; any other code, whether done or an
        /// error, ends the loop without an exception.
        /// </summary>
        private const int Row = 100;                // SQLITE_ROW
        private const int OpenReadWrite = 0x02;     // SQLITE_OPEN_READWRITE

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_open_v2(byte[] file, out IntPtr db, int flags, IntPtr vfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int bytes, out IntPtr stmt, IntPtr tail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_step(IntPtr stmt);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_finalize(IntPtr stmt);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int sqlite3_close_v2(IntPtr db);

        // Kopiuje baze (razem z WAL) do katalogu tymczasowego i czyta STAMTAD — nigdy z oryginalu, do ktorego inny program moze akurat pisac.
        public static List<string[]> Query(string file, string sql, int columns)
        {
            // A unique folder per call keeps concurrent queries from sharing or deleting each
            // other's copy.
            var tmp = Path.Combine(Path.GetTempPath(), "sw-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var local = Path.Combine(tmp, "db.sqlite");
            try
            {
                Copy(file, local);
                // The WAL travels with the copy so committed changes not yet checkpointed into the
                // main file are still visible.
                if (File.Exists(file + "-wal")) Copy(file + "-wal", local + "-wal");

                if (sqlite3_open_v2(Utf8(local), out var db, OpenReadWrite, IntPtr.Zero) != 0)
                {
                    // open_v2 can hand back a handle even when it fails, so the handle is closed
                    // before throwing.
                    sqlite3_close_v2(db);
                    throw new IOException("SQLite: nie otwiera " + file);
                }
                try
                {
                    var bytes = Utf8(sql);
                    if (sqlite3_prepare_v2(db, bytes, bytes.Length, out var stmt, IntPtr.Zero) != 0)
                        throw new IOException("SQLite: zapytanie odrzucone");
                    try
                    {
                        var rows = new List<string[]>();
                        while (sqlite3_step(stmt) == Row)
                        {
                            // The caller must pass the query's column count; a NULL value comes
                            // back as a null string.
                            var row = new string[columns];
                            for (int i = 0; i < columns; i++)
                                row[i] = Marshal.PtrToStringUTF8(sqlite3_column_text(stmt, i));
                            rows.Add(row);
                        }
                        return rows;
                    }
                    finally
                    {
                        sqlite3_finalize(stmt);
                    }
                }
                finally
                {
                    sqlite3_close_v2(db);
                }
            }
            finally
            {
                // Cleanup errors are ignored so they never replace the returned rows or the
                // exception already in flight.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }

        // FileShare.ReadWrite: inny program moze baze wlasnie aktualizowac, a my potrzebujemy tylko jej migawki.
        private static void Copy(string from, string to)
        {
            using var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = File.Create(to);
            src.CopyTo(dst);
        }

        /// <summary>
        /// Appends a NUL because the native calls take C strings; the byte count passed to prepare
        /// includes it.
        /// </summary>
        private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");
    }
}
