/*
 * Keeps the rows of the Metal and ALU log folders available as per-unit, per-date slots. Load
 * lists the files, then either syncs them into a SQLite cache or, when SQLite cannot be used or
 * NoDb is set, parses every file into memory. The SQLite path reparses only files whose path, size
 * or write time changed. Both paths pass the file records in listing order, plus each file's date
 * blocks, to BuildSlots. BuildSlots replaces the public Slots, UnitOrder, LastUnit, LastUnitNum
 * and EndPart. LoadSlot later reads a slot's rows from whichever store the last load left in
 * place, under the same lock the loaders use to swap that store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LorveLix
{
    // 로그 파일 기록 저장소.
    //
    // (path,size,mtime) 으로 변경 여부를 보고 바뀐 파일만 다시 읽어
    // SQLite(db\records.db)에 넣는다. file_id+date 복합 키로 들어가므로
    // 슬롯 쿼리가 필요한 줄만 디스크에서 읽는다.
    // SQLite 를 쓸 수 없으면 메모리 파서로 돌아간다.
    internal sealed class RecordStore : IDisposable
    {
        // RootOverride 를 지정하면 로그·DB 경로가 그 아래로 바뀌고,
        // NoDb 를 켜면 DB 를 열지 않고 메모리 경로를 쓴다.
        public static string RootOverride;
        public static bool NoDb;

        /// <summary>
        /// Any value other than this in the meta table makes OpenDb drop the files, rows and
        /// contrib tables, so changing it forces every file to be reimported on the next Load.
        /// </summary>
        const string SchemaVersion = "1";
        /// <summary>
        /// Number of stored cells per row: part, A, B, R, G, time and up to six extra tokens. It
        /// matches the part and c3..c13 columns of the rows table and the loops that bind and read
        /// them.
        /// </summary>
        public const int Cells = 12;

        public static string MetalLogDir
        {
            get { return RootOverride != null ? Path.Combine(RootOverride, @"Metal\log") : @"C:\Ralrovan\Metal\log"; }
        }

        public static string AluLogDir
        {
            get { return RootOverride != null ? Path.Combine(RootOverride, @"ALU\log") : @"C:\Ralrovan\ALU\log"; }
        }

        public static string DbDir
        {
            // The database sits under the Metal folder, also when RootOverride is set, and never
            // beside the ALU logs.
            get { return RootOverride != null ? Path.Combine(RootOverride, @"Metal\db") : @"C:\Ralrovan\Metal\db"; }
        }

        public static string DbPath
        {
            get { return Path.Combine(DbDir, "records.db"); }
        }

        /// <summary>
        /// One unit/date slot for the screen. Unit is the two-digit unit string and Date the row
        /// date. Count is the row total, capped at 20000 by BuildSlots. FileIds lists the
        /// contributing files in read order, which LoadSlot follows.
        /// </summary>
        public sealed class SlotInfo
        {
            public string Unit;
            public string Date;
            public int Count;
            internal readonly List<int> FileIds = new List<int>();
            /// <summary>
            /// Set when a later .txt file takes over this unit/date; such slots are dropped before
            /// Slots is published.
            /// </summary>
            internal bool Removed;
        }

        /// <summary>
        /// Per-file scan record, mirrored by the files table. Size and Mtime (UTC ticks) form the
        /// change key. Id is the files row id on the DB path, or a number counting from 1 on the
        /// memory path.
        /// </summary>
        sealed class FileRec
        {
            public int Id;
            public string Path;
            public long Size;
            public long Mtime;
            public int Kind;         // 0 = .csv, 1 = .txt
            public string UnitRaw;   // None 이면 null
            public int UnitNum;      // Int16 식 음수 가능
            public int EndPart;
            public bool Seen;        // 이번 스캔까지 남아 있었는지(삭제 감지용)
        }

        /// <summary>
        /// ParseFile result. Dates[j] is the date of Rows[j], so both lists always have the same
        /// length. ReadOk false means the file could not be opened or read, and both lists are then
        /// empty.
        /// </summary>
        sealed class Parsed
        {
            public string UnitRaw;
            public int UnitNum;
            public int Kind;
            public int EndPart;
            public readonly List<string> Dates = new List<string>();
            public readonly List<string[]> Rows = new List<string[]>();
            public bool ReadOk;
        }

        // ---- 화면이 읽는 공개 상태 -------------------------------------
        public List<SlotInfo> Slots = new List<SlotInfo>();
        public List<string> UnitOrder = new List<string>();
        public string LastUnit;
        public int LastUnitNum;
        public int EndPart;
        public bool UsingDb;
        public string DbError;

        // 진행률. Done 이 Total 이 되면 끝.
        public volatile int Total;
        public volatile int Done;
        public int FileCount;      // 로그 폴더에 있는 전체 파일 수
        public int ImportedFiles;  // 이번 기동에서 다시 읽은 파일 수
        public long RowTotal;      // 임포트된 줄 수(캡 전)

        /// <summary>
        /// After a load only one store is live. If memRows is non-null, LoadSlot reads memory;
        /// otherwise it queries db through the cached loadStmt, which belongs to that connection.
        /// </summary>
        SqliteDb db;
        SqliteDb.Stmt loadStmt;
        Dictionary<int, Dictionary<string, List<string[]>>> memRows;
        /// <summary>
        /// Guards db, loadStmt, memRows and filesById between the loaders and LoadSlot.
        /// </summary>
        readonly object dbLock = new object();

        Dictionary<int, FileRec> filesById = new Dictionary<int, FileRec>();

        /// <summary>
        /// Log files are decoded with code page 949.
        /// </summary>
        static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        // ---- API ------------------------------------------------------

        public void Load()
        {
            Total = 0;
            Done = 0;

            List<FileInfo> listing = ListFiles();
            FileCount = listing.Count;

            DbError = null;
            if (!NoDb)
            {
                // 깨진 DB 는 지워 다시 만든다(records.db 는 캐시일 뿐이다).
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        LoadWithDb(listing);
                        UsingDb = true;
                        return;
                    }
                    catch (DllNotFoundException e) { DbError = e.Message; CloseDb(); break; }
                    catch (EntryPointNotFoundException e) { DbError = e.Message; CloseDb(); break; }
                    catch (BadImageFormatException e) { DbError = e.Message; CloseDb(); break; }
                    catch (SqliteException e)
                    {
                        DbError = e.Message;
                        CloseDb();
                        // 지우고 다시 만들면 나을 수 있는 오류일 때만 한 번 더 한다.
                        bool repairable = e.Code == 11 || e.Code == 26 || e.Code == 1;
                        if (!repairable) break;
                        if (attempt == 0) DeleteDbFiles();
                    }
                    catch (IOException e) { DbError = e.Message; CloseDb(); break; }
                    catch (UnauthorizedAccessException e) { DbError = e.Message; CloseDb(); break; }
                }
            }

            // DbError keeps the message of the last failure, or stays null when NoDb skipped the
            // database.
            UsingDb = false;
            LoadInMemory(listing);
        }

        // 두 로그 폴더의 파일을 모은다. 폴더가 없으면 만들어 둔다.
        static List<FileInfo> ListFiles()
        {
            var list = new List<FileInfo>();
            // Metal is listed before ALU, each folder by name. BuildSlots treats this as the read
            // order for LastUnit and EndPart. GetFiles does not recurse.
            foreach (string dir in new string[] { MetalLogDir, AluLogDir })
            {
                var d = new DirectoryInfo(dir);
                if (d.Exists)
                {
                    FileInfo[] files = d.GetFiles();
                    // Names are compared case-insensitively, so the order does not depend on how
                    // the file system returns them.
                    Array.Sort(files, (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
                    list.AddRange(files);
                }
                else
                {
                    // A folder that cannot be created is ignored and simply contributes no files
                    // to this scan.
                    try { d.Create(); } catch (Exception) { }
                }
            }
            return list;
        }

        // ------------------------------------------------------------------
        // DB 경로.
        // ------------------------------------------------------------------

        // 바뀐 파일만 다시 읽어 DB 에 넣고, 날짜별 블록 메타로 슬롯을 구성한다.
        void LoadWithDb(List<FileInfo> listing)
        {
            // 1. 스캔 — file 테이블을 (path,size,mtime) 으로 대조한다.
            Dictionary<string, FileRec> stored;
            lock (dbLock)
            {
                OpenDb();
                stored = ReadFileTable();
            }

            var changed = new List<FileInfo>();
            // orderedNow[i] matches listing[i]. changed keeps the same relative order as the null
            // slots, which the import loop relies on to pair them.
            var orderedNow = new List<FileRec>(listing.Count);   // listing 과 같은 순서, 바뀐 파일은 null
            foreach (FileInfo fi in listing)
            {
                long size = fi.Length;
                long mtime = fi.LastWriteTimeUtc.Ticks;
                FileRec rec;
                // stored is keyed case-insensitively, so a path that differs only in letter case
                // still counts as the same file.
                if (stored.TryGetValue(fi.FullName, out rec) && rec.Size == size && rec.Mtime == mtime)
                {
                    rec.Seen = true;
                    orderedNow.Add(rec);
                }
                else
                {
                    changed.Add(fi);
                    orderedNow.Add(null);
                }
            }

            // Progress covers only the files that need reading; if nothing changed, Total and Done
            // stay 0.
            Total = changed.Count;
            ImportedFiles = changed.Count;

            // 사라진 파일(이름 바꾸기 포함)은 row 를 지운다.
            var gone = new List<FileRec>();
            // A stored path absent from this listing is treated as deleted, so a renamed file
            // loses its old rows and is imported again under its new path.
            var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FileInfo fi in listing) walked.Add(fi.FullName);
            foreach (FileRec r in stored.Values)
                if (!walked.Contains(r.Path)) gone.Add(r);
            // Deletions run in their own transaction before any import. They are also removed from
            // stored so the import step cannot reuse those records.
            if (gone.Count > 0)
            {
                lock (dbLock)
                {
                    db.Exec("BEGIN IMMEDIATE");
                    try
                    {
                        foreach (FileRec r in gone)
                        {
                            DeleteFileRows(r.Id, true);
                            stored.Remove(r.Path);
                        }
                        db.Exec("COMMIT");
                    }
                    catch (Exception) { TryRollback(); throw; }
                }
            }

            // 2. 바뀐 파일만 읽어 넣는다. 약 20000 줄마다 커밋한다.
            if (changed.Count > 0)
            {
                // ci walks changed in step with the null entries of orderedNow; each null slot
                // takes the next changed file.
                int ci = 0;
                int rowsInTx = 0;
                bool inTx = false;

                // 준비된 문장은 처음 한 번 만들어 재사용한다.
                SqliteDb.Stmt insRows = null, insContrib = null, getId = null, insFile = null, lastId = null, upFile = null;
                try
                {
                    for (int i = 0; i < listing.Count; i++)
                    {
                        if (orderedNow[i] != null) continue;
                        FileInfo fi = changed[ci++];
                        long size = fi.Length;
                        long mtime = fi.LastWriteTimeUtc.Ticks;

                        // 파싱은 잠금 밖에서 한다.
                        Parsed p = ParseFile(fi.FullName, fi.Name);

                        lock (dbLock)
                        {
                            // Statements are prepared on the first changed file only, and disposed
                            // in the finally below whichever way the loop ends.
                            if (insRows == null)
                            {
                                insRows = db.Prepare(
                                    "INSERT INTO rows(file_id,date,seq,part,c3,c4,c5,c6,c7,c8,c9,c10,c11,c12,c13)" +
                                    " VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)");
                                insContrib = db.Prepare("INSERT INTO contrib(file_id,date,minseq,cnt) VALUES(?,?,?,?)");
                                getId = db.Prepare("SELECT id FROM files WHERE path=?");
                                insFile = db.Prepare(
                                    "INSERT INTO files(path,size,mtime,kind,unit_raw,unit_num,end_part) VALUES(?,?,?,?,?,?,?)");
                                lastId = db.Prepare("SELECT last_insert_rowid()");
                                upFile = db.Prepare(
                                    "UPDATE files SET size=?,mtime=?,kind=?,unit_raw=?,unit_num=?,end_part=? WHERE id=?");
                            }
                            if (!inTx) { db.Exec("BEGIN IMMEDIATE"); inTx = true; }

                            FileRec rec;
                            if (!stored.TryGetValue(fi.FullName, out rec))
                            {
                                rec = new FileRec();
                                rec.Path = fi.FullName;
                                stored[rec.Path] = rec;
                            }
                            // 읽기에 실패한 파일은 Size=-1 로 두어 다음 기동 때 다시 읽게 한다.
                            rec.Size = p.ReadOk ? size : -1;
                            // Mtime, kind, unit and end part are stored even for an unreadable
                            // file, but the -1 size still fails the next size comparison.
                            rec.Mtime = mtime;
                            rec.Kind = p.Kind;
                            rec.UnitRaw = p.UnitRaw;
                            rec.UnitNum = p.UnitNum;
                            rec.EndPart = p.EndPart;
                            rec.Seen = true;

                            // The files row is looked up by path in SQL rather than through
                            // rec.Id. If one exists, its old rows and contrib are cleared before
                            // the new ones go in, so rows from an earlier parse never remain under
                            // the same file id.
                            int existingId = 0;
                            getId.Bind(1, rec.Path);
                            try { if (getId.Step()) existingId = (int)getId.Long(0); }
                            finally { getId.Reset(); }

                            if (existingId != 0)
                            {
                                rec.Id = existingId;
                                DeleteFileRows(rec.Id, false);
                                upFile.Bind(1, rec.Size).Bind(2, rec.Mtime).Bind(3, rec.Kind)
                                      .Bind(4, rec.UnitRaw).Bind(5, rec.UnitNum).Bind(6, rec.EndPart)
                                      .Bind(7, rec.Id).Run();
                            }
                            else
                            {
                                // A new path gets a fresh row, and its AUTOINCREMENT id is read
                                // back with last_insert_rowid on the same connection.
                                insFile.Bind(1, rec.Path).Bind(2, rec.Size).Bind(3, rec.Mtime).Bind(4, rec.Kind)
                                       .Bind(5, rec.UnitRaw).Bind(6, rec.UnitNum).Bind(7, rec.EndPart).Run();
                                try
                                {
                                    lastId.Step();
                                    rec.Id = (int)lastId.Long(0);
                                }
                                finally { lastId.Reset(); }
                            }

                            // 날짜별 블록: 최소 seq 를 같이 저장해 전역 순으로 합칠 수 있게 한다.
                            var contrib = new Dictionary<string, int[]>();   // [minseq, count]
                            var dateOrder = new List<string>();
                            // seq is the row's index j among the file's data rows. For example,
                            // rows dated D1, D1, D2, D1 get seq 0 to 3 and blocks D1=[0,3] and
                            // D2=[2,1].
                            for (int j = 0; j < p.Rows.Count; j++)
                            {
                                string d = p.Dates[j];
                                string[] cells = p.Rows[j];
                                insRows.Bind(1, rec.Id).Bind(2, d).Bind(3, j);
                                for (int c = 0; c < Cells; c++) insRows.Bind(4 + c, cells[c]);
                                insRows.Run();

                                int[] e;
                                if (!contrib.TryGetValue(d, out e))
                                {
                                    e = new int[] { j, 0 };
                                    contrib[d] = e;
                                    dateOrder.Add(d);
                                }
                                e[1]++;
                            }
                            foreach (string d in dateOrder)
                            {
                                int[] e = contrib[d];
                                insContrib.Bind(1, rec.Id).Bind(2, d).Bind(3, e[0]).Bind(4, e[1]).Run();
                            }

                            orderedNow[i] = rec;
                            // Each file adds its row count plus one for its files row. A commit
                            // happens only between files, so 15000 + 8000 gives one 23000-row
                            // transaction committed after the second file.
                            rowsInTx += p.Rows.Count + 1;
                            if (rowsInTx >= 20000)
                            {
                                db.Exec("COMMIT");
                                inTx = false;
                                rowsInTx = 0;
                            }
                        }

                        // Done reaches Total after the last changed file, which is the signal that
                        // the import is finished.
                        Done = ci;
                    }

                    lock (dbLock)
                    {
                        if (inTx) { db.Exec("COMMIT"); inTx = false; }
                    }
                }
                catch (Exception)
                {
                    lock (dbLock)
                    {
                        if (inTx) TryRollback();
                    }
                    throw;
                }
                finally
                {
                    lock (dbLock)
                    {
                        if (insRows != null) insRows.Dispose();
                        if (insContrib != null) insContrib.Dispose();
                        if (getId != null) getId.Dispose();
                        if (insFile != null) insFile.Dispose();
                        if (lastId != null) lastId.Dispose();
                        if (upFile != null) upFile.Dispose();
                    }
                }
            }

            // 3. 이 스캔에서 쓸 슬롯 구성에 필요한 메타만 읽는다(줄 본문은 아직 아님).
            var contribByFile = new Dictionary<int, List<KeyValuePair<string, int[]>>>();
            long rowTotal = 0;
            lock (dbLock)
            {
                // Ordering by minseq puts each file's blocks in the order in which their dates
                // first appear in the file.
                using (SqliteDb.Stmt st = db.Prepare("SELECT file_id,date,minseq,cnt FROM contrib ORDER BY file_id,minseq"))
                {
                    while (st.Step())
                    {
                        int fid = (int)st.Long(0);
                        List<KeyValuePair<string, int[]>> list;
                        if (!contribByFile.TryGetValue(fid, out list))
                        {
                            list = new List<KeyValuePair<string, int[]>>();
                            contribByFile[fid] = list;
                        }
                        int cnt = (int)st.Long(3);
                        list.Add(new KeyValuePair<string, int[]>(st.Text(1), new int[] { (int)st.Long(2), cnt }));
                        rowTotal += cnt;
                    }
                }

                var map = new Dictionary<int, FileRec>();
                // The failure branches above rethrow, so by this point every orderedNow entry is a
                // record with a real id.
                foreach (FileRec r in orderedNow) if (r != null) map[r.Id] = r;
                filesById = map;
                // Clearing memRows makes LoadSlot read from the database from now on.
                memRows = null;
            }
            RowTotal = rowTotal;

            BuildSlots(orderedNow, contribByFile);
        }

        // ------------------------------------------------------------------
        // 메모리 경로(SQLite 를 못 쓸 때) — 줄을 전부 메모리에 올리고
        // 날짜별 묶음으로 나눠 둔다.
        // ------------------------------------------------------------------

        void LoadInMemory(List<FileInfo> listing)
        {
            Total = listing.Count;
            ImportedFiles = listing.Count;

            var orderedNow = new List<FileRec>(listing.Count);
            var memRowsL = new Dictionary<int, Dictionary<string, List<string[]>>>(); // file → date → 줄들
            var contribByFile = new Dictionary<int, List<KeyValuePair<string, int[]>>>();
            var filesByIdL = new Dictionary<int, FileRec>();
            long rowTotal = 0;
            // Ids start at 1 and follow listing order. They are only meaningful within this load.
            int id = 0;

            foreach (FileInfo fi in listing)
            {
                Parsed p = ParseFile(fi.FullName, fi.Name);
                var rec = new FileRec();
                rec.Id = ++id;
                rec.Path = fi.FullName;
                rec.Kind = p.Kind;
                rec.UnitRaw = p.UnitRaw;
                rec.UnitNum = p.UnitNum;
                rec.EndPart = p.EndPart;

                var byDate = new Dictionary<string, List<string[]>>();
                var contribList = new List<KeyValuePair<string, int[]>>();
                var contribMap = new Dictionary<string, int[]>();
                for (int j = 0; j < p.Rows.Count; j++)
                {
                    string d = p.Dates[j];
                    List<string[]> list;
                    if (!byDate.TryGetValue(d, out list))
                    {
                        list = new List<string[]>();
                        byDate[d] = list;
                        // The same int[] is stored in contribMap and contribList, so the count
                        // incremented below also shows in the list passed to BuildSlots.
                        int[] e = new int[] { j, 0 };
                        contribMap[d] = e;
                        contribList.Add(new KeyValuePair<string, int[]>(d, e));
                    }
                    list.Add(p.Rows[j]);
                    contribMap[d][1]++;
                }
                rowTotal += p.Rows.Count;

                memRowsL[rec.Id] = byDate;
                contribByFile[rec.Id] = contribList;
                filesByIdL[rec.Id] = rec;
                orderedNow.Add(rec);
                Done = orderedNow.Count;
            }

            // Both maps are swapped together under the lock, so LoadSlot never sees memRows from
            // one load and filesById from another.
            lock (dbLock)
            {
                memRows = memRowsL;
                filesById = filesByIdL;
            }
            RowTotal = rowTotal;

            BuildSlots(orderedNow, contribByFile);
        }

        // ------------------------------------------------------------------
        // 슬롯 구성(DB/메모리 공통).
        // LastUnit / LastUnitNum / EndPart 는 "읽은 순서에서 마지막 유닛 파일의
        // 상태"이므로 읽은 순서 그대로 앞에서부터 갱신한다.
        // ------------------------------------------------------------------
        void BuildSlots(List<FileRec> ordered, Dictionary<int, List<KeyValuePair<string, int[]>>> contribByFile)
        {
            var slots = new List<SlotInfo>();
            var idx = new Dictionary<string, SlotInfo>(StringComparer.Ordinal);
            var unitOrder = new List<string>();

            string lastUnit = null;
            int lastUnitNum = 0;
            int endPart = 0;

            foreach (FileRec r in ordered)
            {
                // Files whose unit could not be parsed do not create slots and do not affect
                // LastUnit, UnitOrder or EndPart.
                if (r == null || r.UnitRaw == null) continue;

                if (!unitOrder.Contains(r.UnitRaw)) unitOrder.Add(r.UnitRaw);
                lastUnit = r.UnitRaw;
                lastUnitNum = r.UnitNum;
                // EndPart keeps the last non-zero end part, so a later file with no part marker
                // does not reset it to 0.
                if (r.EndPart != 0) endPart = r.EndPart;

                List<KeyValuePair<string, int[]>> blocks;
                // A file with no data rows still updates LastUnit and LastUnitNum above.
                if (!contribByFile.TryGetValue(r.Id, out blocks)) continue;

                // The key uses the numeric unit, so raw units "07" and " 7" both give "07", and -3
                // gives "-03".
                string unitStr = r.UnitNum.ToString("d2");
                // Every existing slot for this unit and date is marked Removed before the new ones
                // are added. This .txt file then becomes the sole source of those dates.
                if (r.Kind == 1)
                {
                    // .txt 는 같은 유닛·날짜의 이전 슬롯을 대신한다.
                    foreach (KeyValuePair<string, int[]> b in blocks)
                    {
                        SlotInfo old;
                        if (idx.TryGetValue(unitStr + "\n" + b.Key, out old)) old.Removed = true;
                    }
                    foreach (KeyValuePair<string, int[]> b in blocks)
                    {
                        SlotInfo s = new SlotInfo();
                        s.Unit = unitStr;
                        s.Date = b.Key;
                        s.Count = b.Value[1];
                        s.FileIds.Add(r.Id);
                        // idx now points to the new slot, so a later .csv with the same unit and
                        // date adds its rows to it rather than to the removed one.
                        idx[unitStr + "\n" + b.Key] = s;
                        slots.Add(s);
                    }
                }
                else
                {
                    // A .csv file adds to any existing slot for the same unit and date; its file
                    // id is appended and the counts are summed.
                    foreach (KeyValuePair<string, int[]> b in blocks)
                    {
                        string key = unitStr + "\n" + b.Key;
                        SlotInfo s;
                        if (!idx.TryGetValue(key, out s))
                        {
                            s = new SlotInfo();
                            s.Unit = unitStr;
                            s.Date = b.Key;
                            idx[key] = s;
                            slots.Add(s);
                        }
                        s.FileIds.Add(r.Id);
                        s.Count += b.Value[1];
                    }
                }
            }

            var outSlots = new List<SlotInfo>(slots.Count);
            foreach (SlotInfo s in slots)
            {
                if (s.Removed) continue;
                // The cap matches the 20000-row limit in LoadSlot, so Count is never larger than
                // what LoadSlot can return.
                if (s.Count > 20000) s.Count = 20000;
                outSlots.Add(s);
            }

            Slots = outSlots;
            UnitOrder = unitOrder;
            LastUnit = lastUnit;
            LastUnitNum = lastUnitNum;
            EndPart = endPart;
        }

        // ------------------------------------------------------------------
        // 슬롯의 줄을 읽는다. 슬롯당 20000 줄까지.
        // ------------------------------------------------------------------
        public List<string[]> LoadSlot(object key)
        {
            var slot = key as SlotInfo;
            var result = new List<string[]>();
            if (slot == null) return result;

            lock (dbLock)
            {
                foreach (int fid in slot.FileIds)
                {
                    // The limit applies across files: once earlier files fill it, later files are
                    // skipped.
                    if (result.Count >= 20000) break;
                    if (memRows != null)
                    {
                        Dictionary<string, List<string[]>> byDate;
                        List<string[]> list;
                        if (memRows.TryGetValue(fid, out byDate) && byDate.TryGetValue(slot.Date, out list))
                        {
                            foreach (string[] c in list)
                            {
                                if (result.Count >= 20000) break;
                                result.Add(MakeRow(slot, c));
                            }
                        }
                        continue;
                    }
                    // With neither store live, for example after a failed reload, the file yields
                    // no rows.
                    if (db == null) continue;
                    // The prepared query is cached across calls and reset in the finally, so the
                    // next Bind starts from a clean statement.
                    if (loadStmt == null)
                        loadStmt = db.Prepare("SELECT part,c3,c4,c5,c6,c7,c8,c9,c10,c11,c12,c13 FROM rows" +
                                              " WHERE file_id=? AND date=? ORDER BY seq");
                    loadStmt.Bind(1, fid).Bind(2, slot.Date);
                    try
                    {
                        // One cells buffer is reused for every row; MakeRow copies it into a new
                        // array each time.
                        var cells = new string[Cells];
                        while (loadStmt.Step())
                        {
                            if (result.Count >= 20000) break;
                            for (int c = 0; c < Cells; c++) cells[c] = loadStmt.Text(c);
                            result.Add(MakeRow(slot, cells));
                        }
                    }
                    finally { loadStmt.Reset(); }
                }
            }
            return result;
        }

        static string[] MakeRow(SlotInfo slot, string[] cells)
        {
            // RecordGrid.Fields (14) = unit and date followed by the Cells stored values: unit, date,
            // part, A, B, R, G, time, extras.
            var row = new string[RecordGrid.Fields];
            row[0] = slot.Unit;
            row[1] = slot.Date;
            Array.Copy(cells, 0, row, 2, Cells);
            return row;
        }

        // ------------------------------------------------------------------
        // 파일 하나를 읽어 날짜별 줄들을 돌려준다.
        // ------------------------------------------------------------------
        static Parsed ParseFile(string path, string name)
        {
            var r = new Parsed();
            try
            {
                // A path too short for these index offsets throws, and the catch below treats it
                // like a non-numeric unit.
                char last = path[path.Length - 1];
                string u;
                if (last == 'v' || last == 'V')
                {
                    u = Form1.UnitFromCsvName(path);
                    // The fallback takes the 12th and 11th characters from the end of the path.
                    if (u == null) u = path[path.Length - 12].ToString() + path[path.Length - 11].ToString();
                }
                else
                {
                    // Other paths take the 13th and 12th characters from the end.
                    u = path[path.Length - 13].ToString()
                        + path[path.Length - 12].ToString();
                }
                // Int16.Parse accepts surrounding white space and a leading sign, so "07" gives 7
                // and "-3" gives -3.
                r.UnitNum = Int16.Parse(u);
                r.UnitRaw = u;
            }
            catch (Exception)
            {
                r.UnitRaw = null;   // None
                r.ReadOk = true;
                return r;
            }

            // A name under three characters keeps its unit but contributes no rows and no end
            // part.
            if (name.Length < 3)
            {
                r.ReadOk = true;
                return r;
            }
            string ext = name.Substring(name.Length - 3);
            // Only exactly "txt" or "TXT" counts as Kind 1; every other ending, including mixed
            // case, is Kind 0.
            r.Kind = (ext == "txt" || ext == "TXT") ? 1 : 0;

            try
            {
                // Shared read, write and delete access lets the file be read while another process
                // still has it open.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Cp949))
                {
                    var tok = new StringBuilder(64);
                    string[] extras = new string[6];
                    // part carries over from line to line: a line without an A/B/C marker keeps
                    // the last marker seen, or 0 if none.
                    int part = 0;
                    // Remembers the last date that parsed, so following lines with the same date
                    // skip DateTime.TryParse.
                    string curDate = null;
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string DataDate=null, A=null, B=null, R=null, G=null, DataTime=null;
                        bool isData = false;
                        int nparts = 0;
                        int extraCount = 0;
                        tok.Length = 0;
                        int len = line.Length;
                        for (int i = 0; i < len; i++)
                        {
                            char ch = line[i];
                            // The last character of the line also closes a token, so an empty line
                            // produces no tokens and a trailing semicolon adds no empty token.
                            if (ch == ';' || i == len - 1)
                            {
                                if (i == len - 1 && ch != ';') tok.Append(ch);
                                string s = tok.ToString();
                                tok.Length = 0;
                                // Token 0 sets part only for "A", "B" or "C"; any other value
                                // leaves it unchanged.
                                if (nparts == 0) { if (s == "A") part = 1; else if (s == "B") part = 2; else if (s == "C") part = 3; }
                                else if (nparts == 1) DataDate = s;
                                else if (nparts == 2) A = s;
                                else if (nparts == 3) B = s;
                                else if (nparts == 4) R = s;
                                else if (nparts == 5) G = s;
                                else if (nparts == 6) {
                                    DataTime = s;
                                    bool dateOk = DataDate != null && ((object)DataDate == (object)curDate || DataDate == curDate);
                                    if (!dateOk) {
                                        DateTime parsedDate;
                                        dateOk = DataDate != null && DateTime.TryParse(DataDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate);
                                        if (dateOk) curDate = DataDate;
                                    }
                                    // Whether the line is data is decided at token 6. A line with
                                    // fewer than seven tokens never becomes a row, though its
                                    // token 0 can still change part.
                                    if (dateOk && DataTime != "00:00") isData = true;
                                }
                                else if (nparts <= Cells) extras[extraCount++] = s;
                                nparts++;
                            }
                            else
                            {
                                // B 칸은 공백과 NUL 문자를 뺀다.
                                if (nparts == 3) { if (ch != ' ' && ch != 0) tok.Append(ch); }
                                else tok.Append(ch);
                            }
                        }
                        if (isData)
                        {
                            var row = new string[Cells];
                            row[0] = part.ToString(); row[1] = A; row[2] = B; row[3] = R; row[4] = G;
                            row[5] = DataTime;
                            // Only this line's extras are copied, so cells 6 to 11 stay null when
                            // the line has fewer extra tokens.
                            for (int i = 0; i < extraCount; i++) row[6 + i] = extras[i];
                            r.Dates.Add(DataDate);
                            r.Rows.Add(row);
                        }
                    }
                    // The end part is the marker in force after the last line, and is set only
                    // when the whole file was read.
                    r.EndPart = part;
                }
                r.ReadOk = true;
            }
            catch (IOException)
            {
                r.ReadOk = false;
                r.Dates.Clear();
                r.Rows.Clear();
            }
            catch (UnauthorizedAccessException)
            {
                r.ReadOk = false;
                r.Dates.Clear();
                r.Rows.Clear();
            }
            return r;
        }

        // ------------------------------------------------------------------
        // DB 관리.
        // ------------------------------------------------------------------

        void OpenDb()
        {
            if (db != null) return;
            Directory.CreateDirectory(DbDir);
            var d = new SqliteDb(DbPath);
            try
            {
                // WAL journaling with synchronous NORMAL makes the batched import commits cheaper.
                d.Exec("PRAGMA journal_mode=WAL");
                d.Exec("PRAGMA synchronous=NORMAL");
                d.Exec("CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT)");
                string ver = null;
                using (var st = d.Prepare("SELECT value FROM meta WHERE key='schema'"))
                    if (st.Step()) ver = st.Text(0);
                if (ver != SchemaVersion)
                {
                    d.Exec("DROP TABLE IF EXISTS rows");
                    d.Exec("DROP TABLE IF EXISTS contrib");
                    d.Exec("DROP TABLE IF EXISTS files");
                    d.Exec("INSERT OR REPLACE INTO meta(key,value) VALUES('schema','" + SchemaVersion + "')");
                }
                // rows uses (file_id, date, seq) as a WITHOUT ROWID key, so one file's rows for
                // one date are stored together and returned in seq order.
                d.Exec("CREATE TABLE IF NOT EXISTS files(id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL UNIQUE," +
                       " size INTEGER, mtime INTEGER, kind INTEGER, unit_raw TEXT, unit_num INTEGER, end_part INTEGER)");
                d.Exec("CREATE TABLE IF NOT EXISTS rows(file_id INTEGER NOT NULL, date TEXT NOT NULL, seq INTEGER NOT NULL," +
                       " part TEXT, c3 TEXT, c4 TEXT, c5 TEXT, c6 TEXT, c7 TEXT, c8 TEXT, c9 TEXT, c10 TEXT, c11 TEXT, c12 TEXT, c13 TEXT," +
                       " PRIMARY KEY(file_id, date, seq)) WITHOUT ROWID");
                d.Exec("CREATE TABLE IF NOT EXISTS contrib(file_id INTEGER NOT NULL, date TEXT NOT NULL, minseq INTEGER, cnt INTEGER," +
                       " PRIMARY KEY(file_id, date)) WITHOUT ROWID");
            }
            catch (Exception)
            {
                d.Dispose();
                throw;
            }
            db = d;
        }

        Dictionary<string, FileRec> ReadFileTable()
        {
            // Keyed case-insensitively, matching the comparison used for walked in LoadWithDb.
            var map = new Dictionary<string, FileRec>(StringComparer.OrdinalIgnoreCase);
            using (var st = db.Prepare("SELECT id,path,size,mtime,kind,unit_raw,unit_num,end_part FROM files"))
            {
                while (st.Step())
                {
                    var r = new FileRec();
                    r.Id = (int)st.Long(0);
                    r.Path = st.Text(1);
                    r.Size = st.Long(2);
                    r.Mtime = st.Long(3);
                    r.Kind = (int)st.Long(4);
                    r.UnitRaw = st.Text(5);
                    r.UnitNum = (int)st.Long(6);
                    r.EndPart = (int)st.Long(7);
                    map[r.Path] = r;
                }
            }
            return map;
        }

        /// <summary>
        /// The caller must hold dbLock and an open transaction. fileToo also deletes the files row,
        /// which is used for files that disappeared.
        /// </summary>
        void DeleteFileRows(int id, bool fileToo)
        {
            using (var st = db.Prepare("DELETE FROM rows WHERE file_id=?")) st.Bind(1, id).Run();
            using (var st = db.Prepare("DELETE FROM contrib WHERE file_id=?")) st.Bind(1, id).Run();
            if (fileToo)
                using (var st = db.Prepare("DELETE FROM files WHERE id=?")) st.Bind(1, id).Run();
        }

        /// <summary>
        /// Errors from ROLLBACK are swallowed so that the caller's original exception is the one
        /// rethrown.
        /// </summary>
        void TryRollback()
        {
            try { db.Exec("ROLLBACK"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears loadStmt along with the connection, so LoadSlot prepares a new statement against
        /// whichever connection opens next.
        /// </summary>
        void CloseDb()
        {
            lock (dbLock)
            {
                try { if (loadStmt != null) loadStmt.Dispose(); }
                catch (Exception) { }
                loadStmt = null;
                try { if (db != null) db.Dispose(); }
                catch (Exception) { }
                db = null;
            }
        }

        /// <summary>
        /// Deletes the database and its WAL, shared-memory and journal side files. Load calls it
        /// only after CloseDb, and any file that cannot be deleted is skipped.
        /// </summary>
        static void DeleteDbFiles()
        {
            foreach (string ext in new string[] { "", "-wal", "-shm", "-journal" })
            {
                try { File.Delete(DbPath + ext); }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            CloseDb();
        }
    }
}
