/*
 * Wraps the native SQLite library through P/Invoke. SqliteDb owns one connection handle and Stmt
 * owns one prepared-statement handle, and each is released by its Dispose. Prepare compiles SQL
 * into a Stmt that keeps its SqliteDb, so any failure can be reported with the connection's
 * current error message. A statement is used by binding parameters, stepping through rows, reading
 * columns of the current row, and then resetting or disposing it. Statements should be disposed
 * before their connection, since sqlite3_close does not close a connection that still has
 * unfinalized statements.
 */
using System;
using System.Runtime.InteropServices;

namespace LorveLix
{
    // Windows 에 포함된 sqlite3 (winsqlite3.dll) 의 P/Invoke 래퍼.
    //
    // 텍스트는 모두 UTF-16(LE) 로 주고받음 → *16 류 함수 + wchar_t* 만 사용.
    internal sealed class SqliteDb : IDisposable
    {
        const string Dll = "winsqlite3.dll";
        const CallingConvention CC = CallingConvention.StdCall;

        /// <summary>
        /// SQLite result codes: OK for success, ROW when a result row is ready, DONE when a
        /// statement has finished.
        /// </summary>
        public const int OK = 0, ROW = 100, DONE = 101;

        [DllImport(Dll, EntryPoint = "sqlite3_open16", CharSet = CharSet.Unicode, CallingConvention = CC)]
        static extern int sqlite3_open16(string filename, out IntPtr db);
        [DllImport(Dll, EntryPoint = "sqlite3_close", CallingConvention = CC)]
        static extern int sqlite3_close(IntPtr db);
        [DllImport(Dll, EntryPoint = "sqlite3_busy_timeout", CallingConvention = CC)]
        static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(Dll, EntryPoint = "sqlite3_errmsg16", CallingConvention = CC)]
        static extern IntPtr sqlite3_errmsg16(IntPtr db);
        [DllImport(Dll, EntryPoint = "sqlite3_prepare16_v2", CharSet = CharSet.Unicode, CallingConvention = CC)]
        static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr stmt, out IntPtr tail);
        [DllImport(Dll, EntryPoint = "sqlite3_step", CallingConvention = CC)]
        static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Dll, EntryPoint = "sqlite3_reset", CallingConvention = CC)]
        static extern int sqlite3_reset(IntPtr stmt);
        [DllImport(Dll, EntryPoint = "sqlite3_finalize", CallingConvention = CC)]
        static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Dll, EntryPoint = "sqlite3_bind_text16", CharSet = CharSet.Unicode, CallingConvention = CC)]
        static extern int sqlite3_bind_text16(IntPtr stmt, int index, string value, int bytes, IntPtr destructor);
        [DllImport(Dll, EntryPoint = "sqlite3_bind_int64", CallingConvention = CC)]
        static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
        [DllImport(Dll, EntryPoint = "sqlite3_bind_null", CallingConvention = CC)]
        static extern int sqlite3_bind_null(IntPtr stmt, int index);
        [DllImport(Dll, EntryPoint = "sqlite3_column_text16", CallingConvention = CC)]
        static extern IntPtr sqlite3_column_text16(IntPtr stmt, int col);
        [DllImport(Dll, EntryPoint = "sqlite3_column_bytes16", CallingConvention = CC)]
        static extern int sqlite3_column_bytes16(IntPtr stmt, int col);
        [DllImport(Dll, EntryPoint = "sqlite3_column_int64", CallingConvention = CC)]
        static extern long sqlite3_column_int64(IntPtr stmt, int col);
        [DllImport(Dll, EntryPoint = "sqlite3_column_type", CallingConvention = CC)]
        static extern int sqlite3_column_type(IntPtr stmt, int col);

        // SQLITE_TRANSIENT (= (sqlite3_destructor_type)-1): SQLITE 가 바인드 버퍼를 복사하게 함
        static readonly IntPtr TRANSIENT = new IntPtr(-1);

        /// <summary>
        /// Zero after a failed open or after Dispose; Error and Dispose check for this.
        /// </summary>
        IntPtr db;

        public SqliteDb(string path)
        {
            // sqlite3_open16 can hand back a handle even when it fails. In that case the message
            // is read from the handle before it is closed; with no handle, "open" is used instead.
            int rc = sqlite3_open16(path, out db);
            if (rc != OK)
            {
                string msg = db != IntPtr.Zero ? Marshal.PtrToStringUni(sqlite3_errmsg16(db)) : "open";
                if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
                throw new SqliteException(rc, msg);
            }
            sqlite3_busy_timeout(db, 5000);  // 잠금이 겹치면 SQLITE_BUSY 대신 최대 5초 대기
        }

        /// <summary>
        /// Also used by Stmt, so the message reflects the latest failing call on this connection.
        /// </summary>
        internal SqliteException Error(int rc)
        {
            return new SqliteException(rc, db != IntPtr.Zero ? Marshal.PtrToStringUni(sqlite3_errmsg16(db)) : "closed");
        }

        /// <summary>ExecSQL: 행을 돌려주지 않는 문장 실행.</summary>
        public void Exec(string sql)
        {
            // The using finalizes the statement even when Step throws.
            using (Stmt s = Prepare(sql))
                while (s.Step()) { }  // Step 이 false 면 DONE — SELECT 등으로 잘못 불러도 안전
        }

        public Stmt Prepare(string sql)
        {
            IntPtr st, tail;
            // A length of -1 makes SQLite read up to the terminating NUL. Only the first statement
            // in sql is compiled; tail is ignored, so any following statements are not run.
            int rc = sqlite3_prepare16_v2(db, sql, -1, out st, out tail);
            if (rc != OK) throw Error(rc);
            return new Stmt(this, st);
        }

        public void Dispose()
        {
            if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; }
        }

        internal sealed class Stmt : IDisposable
        {
            readonly SqliteDb owner;
            IntPtr st;

            internal Stmt(SqliteDb owner, IntPtr st) { this.owner = owner; this.st = st; }

            public Stmt Bind(int index, string value)
            {
                // Parameter indexes are 1-based. A null binds SQL NULL. The byte count is two per
                // UTF-16 char, e.g. "abc" gives 6.
                int rc = value == null ? sqlite3_bind_null(st, index)
                                       : sqlite3_bind_text16(st, index, value, value.Length * 2, TRANSIENT);
                if (rc != OK) throw owner.Error(rc);
                return this;
            }

            public Stmt Bind(int index, long value)
            {
                int rc = sqlite3_bind_int64(st, index, value);
                if (rc != OK) throw owner.Error(rc);
                return this;
            }

            /// <summary>ROW(100)=true / DONE(101)=false. 그 밖의 결과는 예외.</summary>
            public bool Step()
            {
                // Each true result leaves one row readable through Text and Long until the next
                // Step.
                int rc = sqlite3_step(st);
                if (rc == ROW) return true;
                if (rc == DONE) return false;
                throw owner.Error(rc);
            }

            /// <summary>
            /// The return code is ignored, and sqlite3_reset keeps existing bindings, so the same
            /// values apply again unless they are rebound.
            /// </summary>
            public void Reset() { sqlite3_reset(st); }

            /// <summary>무행(ROW 없이 DONE) 문장 실행 후 재사용 준비.</summary>
            public void Run()
            {
                // Reset runs in finally, so the statement can be reused even after Step throws.
                try { while (Step()) { } }
                finally { Reset(); }
            }

            public string Text(int col)
            {
                if (sqlite3_column_type(st, col) == 5) return null;  // SQLITE_NULL
                IntPtr p = sqlite3_column_text16(st, col);
                if (p == IntPtr.Zero) return null;
                // The byte count is requested after column_text16 so it matches the UTF-16
                // conversion. Halving it gives the char count, e.g. 10 bytes give 5 chars, and
                // this keeps any embedded NUL characters.
                int bytes = sqlite3_column_bytes16(st, col);
                return Marshal.PtrToStringUni(p, bytes / 2);
            }

            public long Long(int col)
            {
                // SQLite converts the stored value; a NULL column reads as 0.
                return sqlite3_column_int64(st, col);
            }

            public void Dispose()
            {
                // Zeroing the handle makes a repeated Dispose do nothing.
                if (st != IntPtr.Zero) { sqlite3_finalize(st); st = IntPtr.Zero; }
            }
        }
    }
}
