using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalmeRia
{
    /// <summary>
    /// A result row keyed by column name, holding each value as the text that Query read; SQL NULL
    /// arrives as an empty string.
    /// </summary>
    public class Row : Dictionary<string, string>
    {
        /// <summary>
        /// A missing key returns an empty string instead of throwing, so a misspelled column name
        /// reads as empty.
        /// </summary>
        public string S(string k) { return ContainsKey(k) ? this[k] : ""; }
        /// <summary>
        /// A missing, empty or non-numeric value (e.g. "12.5" or "abc") gives 0, so a stored 0
        /// can't be told apart from an absent value.
        /// </summary>
        public long N(string k) { long v; return long.TryParse(S(k), out v) ? v : 0; }
    }
    public sealed class Database : IDisposable
    {
        /// <summary>
        /// RegisterDate passes zero for the step, final and destroy pointers, which registers a
        /// plain scalar function with no cleanup callback.
        /// </summary>
        [DllImport("winsqlite3", EntryPoint = "sqlite3_create_function_v2", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_create_function_v2(IntPtr db, byte[] name, int count, int encoding, IntPtr data, SqlFunction function, IntPtr step, IntPtr final, IntPtr destroy);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_value_int64", CallingConvention = CallingConvention.Cdecl)]
        private static extern long sqlite3_value_int64(IntPtr value);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_value_type", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_value_type(IntPtr value);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_result_text", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sqlite3_result_text(IntPtr context, byte[] text, int length, IntPtr destroy);
        /// <summary>
        /// The callback receives a pointer to an array of count sqlite3_value pointers, one per SQL
        /// argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SqlFunction(IntPtr context, int count, IntPtr values);
        /// <summary>
        /// Query uses these imports for the open, prepare, step, read and close cycle; text goes in
        /// as the zero-terminated UTF-8 arrays that U builds.
        /// </summary>
        [DllImport("winsqlite3", EntryPoint = "sqlite3_open",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_open(byte[] path,out IntPtr db);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_close",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_prepare_v2",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int len,out IntPtr stmt,IntPtr tail);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_step",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr stmt);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_finalize",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_column_count",CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_column_name",CallingConvention=CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_name(IntPtr stmt,int col);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_column_text",CallingConvention=CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr stmt,int col);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_errmsg",CallingConvention=CallingConvention.Cdecl)] private static extern IntPtr sqlite3_errmsg(IntPtr db);
        [DllImport("winsqlite3", EntryPoint = "sqlite3_last_insert_rowid",CallingConvention=CallingConvention.Cdecl)] private static extern long sqlite3_last_insert_rowid(IntPtr db);
        /// <summary>
        /// The native connection handle, set back to zero by Dispose, so a second Dispose does
        /// nothing.
        /// </summary>
        private IntPtr db;
        /// <summary>
        /// Keeps each callback delegate reachable so the garbage collector can't collect it while
        /// SQLite still calls its native pointer for the life of the connection.
        /// </summary>
        private readonly List<SqlFunction> functions = new List<SqlFunction>();
        /// <summary>
        /// Registers a one-argument SQL function that turns Unix seconds into local-time text in
        /// the given .NET format; in a UTC+3 zone, local_day(0) gives 1970-01-01 and local_time(0)
        /// gives 01.01.1970 03:00.
        /// </summary>
        private void RegisterDate(string name, string format)
        {
            SqlFunction function = (context, count, values) =>
            {
                // Stays empty when the argument is NULL or the conversion throws (e.g. seconds
                // beyond DateTime's range), so SQL receives '' rather than an error.
                string text = "";
                try
                {
                    // Reads only the first argument pointer; the function is registered with
                    // exactly one argument.
                    IntPtr pointer = Marshal.ReadIntPtr(values);
                    // 5 is SQLITE_NULL, so a NULL argument yields an empty string; text or real
                    // arguments are coerced by sqlite3_value_int64.
                    if (sqlite3_value_type(pointer) != 5)
                    {
                        DateTime unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        DateTime utc = unix.AddSeconds(sqlite3_value_int64(pointer));
                        // Uses the machine's current time zone, so the same stored value formats
                        // differently on machines in different zones; the invariant culture keeps
                        // digits and separators fixed.
                        text = utc.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
                    }
                }
                catch { }
                byte[] output = U(text);
                // The length leaves out the zero byte that U appends. The -1 destructor is
                // SQLITE_TRANSIENT, which makes SQLite copy the bytes, because the managed array
                // may move or be collected after the callback returns.
                sqlite3_result_text(context, output, output.Length - 1, new IntPtr(-1));
            };
            // Stored before registration, so the delegate is already rooted when SQLite receives
            // its pointer.
            functions.Add(function);
            // Argument count 1 and encoding 1 (SQLITE_UTF8); any nonzero result code aborts
            // construction.
            if (sqlite3_create_function_v2(db, U(name), 1, 1, IntPtr.Zero, function, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0) throw new Exception("Не удалось зарегистрировать формат даты.");
        }
        /// <summary>
        /// Appends the zero terminator that C strings need, so the array is one byte longer than
        /// the UTF-8 text.
        /// </summary>
        private static byte[] U(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
        /// <summary>
        /// Finds the length by scanning for the zero terminator, then decodes those bytes as UTF-8;
        /// a null pointer gives an empty string.
        /// </summary>
        private static string Str(IntPtr p) { if (p == IntPtr.Zero) return ""; int n=0; while(Marshal.ReadByte(p,n)!=0) n++; var b=new byte[n]; Marshal.Copy(p,b,0,n); return Encoding.UTF8.GetString(b); }
        /// <summary>
        /// Builds a SQL string literal by doubling single quotes, so O'Neil becomes 'O''Neil'; null
        /// becomes the bare keyword NULL. Text containing a zero character is refused, because the
        /// SQL is read only up to the first zero byte.
        /// </summary>
        public static string Q(string s) { if (s == null) return "NULL"; if (s.IndexOf('\0') >= 0) throw new Exception("Недопустимый символ в тексте."); return "'"+s.Replace("'","''")+"'"; }
        public Database(string path)
        {
            // Creates the database file's parent folder if needed; taking the full path first lets
            // a bare file name resolve against the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A failed open or start-up step closes the handle, since no object is returned to
            // dispose.
            try
            {
            // sqlite3_open creates the file if it is absent; a handle can be set even when opening
            // fails, and the catch below closes it through Dispose.
            if (sqlite3_open(U(path), out db)!=0) throw new Exception("Не удалось открыть SQLite.");
            RegisterDate("local_day", "yyyy-MM-dd");
            RegisterDate("local_time", "dd.MM.yyyy HH:mm");
            // SQLite keeps foreign keys off by default and sets them per connection, so they are
            // switched on at every open. The 5000 ms busy timeout makes a statement wait for
            // another connection's lock instead of failing at once.
            Run("PRAGMA foreign_keys=ON"); Run("PRAGMA journal_mode=WAL"); Run("PRAGMA synchronous=FULL"); Run("PRAGMA busy_timeout=5000"); Schema();
            // Клиент мог закрыть приложение во время уборки. После запуска ожидать
            // сброс уже неизвестного состояния уже нечего, так что стол возвращается
            // в готовность для честного решения кассира.
            Run("UPDATE places SET state='ready' WHERE state='cleaning'");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Runs one SQL statement and returns its rows as text; a statement that yields no rows
        /// returns an empty list. Only the first statement in sql is prepared, because the tail
        /// pointer is not read.
        /// </summary>
        public List<Row> Query(string sql)
        {
            IntPtr stmt;
            // A length of -1 makes SQLite read up to the zero byte from U; on failure, the
            // connection's error message becomes the exception text.
            if (sqlite3_prepare_v2(db,U(sql),-1,out stmt,IntPtr.Zero)!=0) throw new Exception(Str(sqlite3_errmsg(db)));
            var rows=new List<Row>();
            try {
                int step;
                // 100 is SQLITE_ROW: each step that returns it has one row ready to read.
                while((step=sqlite3_step(stmt))==100)
                {
                    var row=new Row();
                    // Column names become keys, so when two columns share a name (e.g. two
                    // unaliased id columns in a join), the later one overwrites the earlier.
                    for(int i=0;i<sqlite3_column_count(stmt);i++) row[Str(sqlite3_column_name(stmt,i))]=Str(sqlite3_column_text(stmt,i));
                    rows.Add(row);
                }
                // 101 is SQLITE_DONE; any other code, such as a constraint failure or a busy
                // timeout, ends the loop and is raised with SQLite's message.
                if(step!=101) throw new Exception(Str(sqlite3_errmsg(db)));
            } finally { sqlite3_finalize(stmt); }
            return rows;
        }
        public void Run(string sql) { Query(sql); }
        /// <summary>
        /// Returns the rowid of the last successful insert on this connection; if sql inserts
        /// nothing, the value from an earlier insert is returned.
        /// </summary>
        public long Insert(string sql) { Run(sql); return sqlite3_last_insert_rowid(db); }
        /// <summary>
        /// Throws when the query finds no rows; any rows after the first are ignored.
        /// </summary>
        public Row One(string sql) { var rows=Query(sql); if(rows.Count==0) throw new Exception("Запись не найдена."); return rows[0]; }
        /// <summary>
        /// Parses the first value enumerated from the first row, so for a one-column query such as
        /// count(*) it is that column; no rows, NULL, or non-integer text such as 2.5 all give 0.
        /// </summary>
        public long Num(string sql) { var rows=Query(sql); if(rows.Count==0)return 0; foreach(string v in rows[0].Values) return long.TryParse(v,out long n)?n:0; return 0; }
        /// <summary>
        /// BEGIN IMMEDIATE takes the write lock at the start, so a competing writer waits out the
        /// busy timeout here rather than failing partway through. An exception from the action
        /// rolls back and is rethrown. A Tx nested inside another fails at BEGIN, since SQLite
        /// transactions don't nest.
        /// </summary>
        public void Tx(Action a) { Run("BEGIN IMMEDIATE"); try { a(); Run("COMMIT"); } catch { Run("ROLLBACK"); throw; } }
        /// <summary>
        /// VACUUM INTO writes a compacted copy of the whole database to the quoted path; SQLite
        /// refuses a target that already exists unless it is empty.
        /// </summary>
        public void Backup(string path) { Run("VACUUM INTO " + Q(path)); }
        public void Dispose() { if(db!=IntPtr.Zero){sqlite3_close(db);db=IntPtr.Zero;} }
        private void AddColumn(string table,string name,string definition) { foreach(var row in Query("PRAGMA table_info("+table+")")) if(row.S("name")==name) return; Run("ALTER TABLE "+table+" ADD COLUMN "+name+" "+definition); }
        /// <summary>
        /// Brings databases made by the base schema up to the current layout in one transaction, so
        /// its steps apply together or not at all. The steps are guarded by IF NOT EXISTS,
        /// AddColumn's check, OR IGNORE and NOT EXISTS filters, so running it on every open does
        /// not repeat finished work.
        /// </summary>
        private void UpgradeSessions()
        {
            Tx(() =>
            {
                // The new numeric session columns default to 0, so existing rows satisfy NOT NULL
                // when the column is added.
                foreach(string name in new[]{"ended_at","pause_started_at","paused_seconds","minimum_charge","bill_pauses","play_amount","items_amount","discount_amount","total_amount","updated_at"})
                    AddColumn("sessions",name,"INTEGER NOT NULL DEFAULT 0");
                AddColumn("sessions","booking_id","INTEGER NOT NULL DEFAULT 0");
                AddColumn("bookings","guests","INTEGER NOT NULL DEFAULT 1");
                Run("CREATE TABLE IF NOT EXISTS booking_deposits(id INTEGER PRIMARY KEY,booking_id INTEGER NOT NULL REFERENCES bookings(id),shift_id INTEGER NOT NULL REFERENCES shifts(id),method_id INTEGER NOT NULL REFERENCES methods(id),created INTEGER NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),refunded INTEGER NOT NULL DEFAULT 0,refund_shift INTEGER REFERENCES shifts(id))");
                AddColumn("sessions","session_type","TEXT NOT NULL DEFAULT 'prepaid'");
                AddColumn("sessions","payment_status","TEXT NOT NULL DEFAULT 'unpaid'");
                AddColumn("sessions","comment","TEXT NOT NULL DEFAULT ''");
                AddColumn("sessions","rounding_minutes","INTEGER NOT NULL DEFAULT 1");
                AddColumn("tariffs","rounding_minutes","INTEGER NOT NULL DEFAULT 1");
                AddColumn("tariffs","minimum_charge","INTEGER NOT NULL DEFAULT 0");
                AddColumn("tariffs","bill_pauses","INTEGER NOT NULL DEFAULT 0");
                AddColumn("places","sleep_enabled","INTEGER NOT NULL DEFAULT 0");
                AddColumn("places","sleep_when","TEXT NOT NULL DEFAULT 'payment'");
                AddColumn("places","sleep_delay","INTEGER NOT NULL DEFAULT 120");
                AddColumn("places","sleep_endpoint","TEXT NOT NULL DEFAULT ''");
                // The cloud_id and cloud_code columns are nullable with no default, so existing
                // rows get NULL.
                AddColumn("places","cloud_id","TEXT");
                AddColumn("tariffs","cloud_id","TEXT");
                AddColumn("products","cloud_id","TEXT");
                AddColumn("methods","cloud_id","TEXT");
                AddColumn("methods","cloud_code","TEXT");
                AddColumn("lines","cloud_id","TEXT");
                AddColumn("lines","line_total","INTEGER");
                AddColumn("sales","receipt_number","INTEGER NOT NULL DEFAULT 0");
                AddColumn("sales","booking_credit","INTEGER NOT NULL DEFAULT 0");
                AddColumn("sessions","booking_credit","INTEGER NOT NULL DEFAULT 0");
                AddColumn("audit","cloud_id","TEXT");
                AddColumn("sessions","cloud_id","TEXT");
                AddColumn("bookings","cloud_id","TEXT");
                AddColumn("shifts","cloud_id","TEXT");
                // These partial indexes require uniqueness only among non-NULL values, so any
                // number of local rows can lack a cloud_id.
                Run("CREATE UNIQUE INDEX IF NOT EXISTS places_cloud_id ON places(cloud_id) WHERE cloud_id IS NOT NULL");
                Run("CREATE UNIQUE INDEX IF NOT EXISTS tariffs_cloud_id ON tariffs(cloud_id) WHERE cloud_id IS NOT NULL");
                Run("CREATE UNIQUE INDEX IF NOT EXISTS products_cloud_id ON products(cloud_id) WHERE cloud_id IS NOT NULL");
                Run("CREATE UNIQUE INDEX IF NOT EXISTS methods_cloud_id ON methods(cloud_id) WHERE cloud_id IS NOT NULL");
                Run("CREATE UNIQUE INDEX IF NOT EXISTS sessions_cloud_id ON sessions(cloud_id) WHERE cloud_id IS NOT NULL");
                // operation_id is UNIQUE, so queuing the same operation twice fails instead of
                // adding a duplicate.
                Run("CREATE TABLE IF NOT EXISTS sync_outbox(id INTEGER PRIMARY KEY,operation_id TEXT NOT NULL UNIQUE,operation_type TEXT NOT NULL,payload TEXT NOT NULL,created INTEGER NOT NULL,attempts INTEGER NOT NULL DEFAULT 0,last_error TEXT NOT NULL DEFAULT '',status TEXT NOT NULL DEFAULT 'pending',synced_at INTEGER NOT NULL DEFAULT 0)");
                Run("CREATE TABLE IF NOT EXISTS session_pauses(id INTEGER PRIMARY KEY,session_id INTEGER NOT NULL REFERENCES sessions(id),started_at INTEGER NOT NULL,ended_at INTEGER,user_id INTEGER NOT NULL REFERENCES users(id))");
                // session_id is UNIQUE, which allows at most one console job per session.
                Run("CREATE TABLE IF NOT EXISTS console_jobs(id INTEGER PRIMARY KEY,session_id INTEGER NOT NULL UNIQUE REFERENCES sessions(id),place_id INTEGER NOT NULL REFERENCES places(id),due INTEGER NOT NULL,status TEXT NOT NULL,error TEXT NOT NULL DEFAULT '')");
                Run("CREATE TABLE IF NOT EXISTS session_places(id INTEGER PRIMARY KEY,session_id INTEGER NOT NULL REFERENCES sessions(id),place_id INTEGER NOT NULL REFERENCES places(id),started INTEGER NOT NULL,ended INTEGER NOT NULL DEFAULT 0)");
                Run("CREATE TABLE IF NOT EXISTS place_conditions(id INTEGER PRIMARY KEY,place_id INTEGER NOT NULL REFERENCES places(id),at INTEGER NOT NULL,state TEXT NOT NULL)");
                // OR IGNORE keeps the first value written, so later opens never move
                // utilization_since.
                Run("INSERT OR IGNORE INTO settings(key,value) VALUES('utilization_since',cast(strftime('%s','now') AS TEXT))");
                // Gives each open session that has no location history a starting record dated
                // now; the triggers below maintain that history from then on.
                Run("INSERT INTO session_places(session_id,place_id,started) SELECT s.id,s.place_id,cast(strftime('%s','now') AS INTEGER) FROM sessions s WHERE status='open' AND NOT EXISTS(SELECT 1 FROM session_places h WHERE h.session_id=s.id)");
                // Seeds one condition row for each place that has none, using its current state
                // and the current time.
                Run("INSERT INTO place_conditions(place_id,at,state) SELECT p.id,cast(strftime('%s','now') AS INTEGER),p.state FROM places p WHERE NOT EXISTS(SELECT 1 FROM place_conditions h WHERE h.place_id=p.id)");
                Run("CREATE TRIGGER IF NOT EXISTS session_location_start AFTER INSERT ON sessions BEGIN INSERT INTO session_places(session_id,place_id,started) VALUES(new.id,new.place_id,new.started); END");
                // When a session moves or changes status, its open row (ended=0) is closed now,
                // and a new row starts only if the session is still open; moving open session 7
                // from place 1 to place 2 ends the place-1 row and starts a place-2 row.
                Run("CREATE TRIGGER IF NOT EXISTS session_location_change AFTER UPDATE OF place_id,status ON sessions WHEN old.place_id<>new.place_id OR old.status<>new.status BEGIN UPDATE session_places SET ended=cast(strftime('%s','now') AS INTEGER) WHERE session_id=new.id AND ended=0; INSERT INTO session_places(session_id,place_id,started) SELECT new.id,new.place_id,cast(strftime('%s','now') AS INTEGER) WHERE new.status='open'; END");
                Run("CREATE TRIGGER IF NOT EXISTS place_condition_start AFTER INSERT ON places BEGIN INSERT INTO place_conditions(place_id,at,state) VALUES(new.id,cast(strftime('%s','now') AS INTEGER),new.state); END");
                // Only a real change is logged; writing the same state again adds no row.
                Run("CREATE TRIGGER IF NOT EXISTS place_condition_change AFTER UPDATE OF state ON places WHEN old.state<>new.state BEGIN INSERT INTO place_conditions(place_id,at,state) VALUES(new.id,cast(strftime('%s','now') AS INTEGER),new.state); END");
                // Estimates the pause start for paused prepaid sessions that have none as ends
                // minus remaining, but no earlier than started: started=9000, ends=10000,
                // remaining=600 gives 9400, while remaining=1500 gives 9000.
                Run("UPDATE sessions SET pause_started_at=max(started,ends-remaining) WHERE paused=1 AND pause_started_at=0 AND session_type='prepaid'");
                // Set inside the transaction, so a rollback leaves the 1 that Schema wrote.
                Run("PRAGMA user_version=2");
            });
        }

        /// <summary>
        /// Creates the base tables, skipping any that already exist, and then runs UpgradeSessions.
        /// The base statements run outside any transaction, each committing on its own, and they
        /// set user_version to 1 before the upgrade raises it to 2.
        /// </summary>
        private void Schema()
        {
            // one_shift indexes the constant 1 over rows where closed is NULL, so at most one
            // shift can be open; one_session likewise allows one open session per place.
            foreach(string sql in new[]{
                "CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY,value TEXT NOT NULL)",
                "CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY,name TEXT NOT NULL,login TEXT NOT NULL UNIQUE COLLATE NOCASE,password TEXT NOT NULL,role TEXT NOT NULL CHECK(role IN ('owner','admin','cashier')),active INTEGER NOT NULL DEFAULT 1)",
                "CREATE TABLE IF NOT EXISTS staff_pins(user_id INTEGER PRIMARY KEY REFERENCES users(id),pin_hash TEXT NOT NULL,failed INTEGER NOT NULL DEFAULT 0,locked_until INTEGER NOT NULL DEFAULT 0,last_login INTEGER)",
                "CREATE TABLE IF NOT EXISTS places(id INTEGER PRIMARY KEY,name TEXT NOT NULL UNIQUE,kind TEXT NOT NULL,note TEXT NOT NULL DEFAULT '',state TEXT NOT NULL DEFAULT 'ready',active INTEGER NOT NULL DEFAULT 1)",
                "CREATE TABLE IF NOT EXISTS tariffs(id INTEGER PRIMARY KEY,name TEXT NOT NULL,price INTEGER NOT NULL CHECK(price>=0),minutes INTEGER NOT NULL CHECK(minutes>0),active INTEGER NOT NULL DEFAULT 1)",
                "CREATE TABLE IF NOT EXISTS products(id INTEGER PRIMARY KEY,name TEXT NOT NULL,category TEXT NOT NULL,unit TEXT NOT NULL,price INTEGER NOT NULL CHECK(price>=0),cost INTEGER NOT NULL CHECK(cost>=0),stock INTEGER NOT NULL DEFAULT 0 CHECK(stock>=0),tracked INTEGER NOT NULL,low INTEGER NOT NULL DEFAULT 0,active INTEGER NOT NULL DEFAULT 1)",
                "CREATE TABLE IF NOT EXISTS methods(id INTEGER PRIMARY KEY,name TEXT NOT NULL UNIQUE,cash INTEGER NOT NULL,active INTEGER NOT NULL DEFAULT 1)",
                "CREATE TABLE IF NOT EXISTS shifts(id INTEGER PRIMARY KEY,user_id INTEGER NOT NULL REFERENCES users(id),opened INTEGER NOT NULL,closed INTEGER,opening INTEGER NOT NULL,expected INTEGER,actual INTEGER)",
                "CREATE UNIQUE INDEX IF NOT EXISTS one_shift ON shifts((1)) WHERE closed IS NULL",
                "CREATE TABLE IF NOT EXISTS sessions(id INTEGER PRIMARY KEY,place_id INTEGER NOT NULL REFERENCES places(id),tariff_id INTEGER NOT NULL REFERENCES tariffs(id),user_id INTEGER NOT NULL REFERENCES users(id),started INTEGER NOT NULL,ends INTEGER NOT NULL,paused INTEGER NOT NULL DEFAULT 0,remaining INTEGER NOT NULL DEFAULT 0,minutes INTEGER NOT NULL,price INTEGER NOT NULL,base_minutes INTEGER NOT NULL,amount INTEGER NOT NULL,guest TEXT NOT NULL,guests INTEGER NOT NULL DEFAULT 1,status TEXT NOT NULL DEFAULT 'open',closed INTEGER)",
                "CREATE UNIQUE INDEX IF NOT EXISTS one_session ON sessions(place_id) WHERE status='open'",
                "CREATE TABLE IF NOT EXISTS lines(id INTEGER PRIMARY KEY,session_id INTEGER REFERENCES sessions(id),product_id INTEGER NOT NULL REFERENCES products(id),name TEXT NOT NULL,qty INTEGER NOT NULL CHECK(qty>0),price INTEGER NOT NULL,cost INTEGER NOT NULL,tracked INTEGER NOT NULL,sale_id INTEGER)",
                "CREATE TABLE IF NOT EXISTS sales(id INTEGER PRIMARY KEY,session_id INTEGER UNIQUE REFERENCES sessions(id),shift_id INTEGER NOT NULL REFERENCES shifts(id),user_id INTEGER NOT NULL REFERENCES users(id),created INTEGER NOT NULL,gaming INTEGER NOT NULL,goods INTEGER NOT NULL,cost INTEGER NOT NULL,discount INTEGER NOT NULL,total INTEGER NOT NULL,reason TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'paid',refunded INTEGER,refund_shift INTEGER REFERENCES shifts(id))",
                "CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY,sale_id INTEGER NOT NULL REFERENCES sales(id),method_id INTEGER NOT NULL REFERENCES methods(id),amount INTEGER NOT NULL CHECK(amount>0))",
                "CREATE TABLE IF NOT EXISTS stock_moves(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES products(id),created INTEGER NOT NULL,qty INTEGER NOT NULL,reason TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id))",
                "CREATE TABLE IF NOT EXISTS bookings(id INTEGER PRIMARY KEY,place_id INTEGER NOT NULL REFERENCES places(id),starts INTEGER NOT NULL,ends INTEGER NOT NULL,guest TEXT NOT NULL,phone TEXT NOT NULL,note TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'booked')",
                "CREATE TABLE IF NOT EXISTS expenses(id INTEGER PRIMARY KEY,shift_id INTEGER NOT NULL REFERENCES shifts(id),created INTEGER NOT NULL,category TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),method_id INTEGER NOT NULL REFERENCES methods(id),note TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id))",
                "CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY,created INTEGER NOT NULL,user_name TEXT NOT NULL,action TEXT NOT NULL,detail TEXT NOT NULL)",
                "CREATE INDEX IF NOT EXISTS sales_created ON sales(created)","CREATE INDEX IF NOT EXISTS booking_interval ON bookings(place_id,starts,ends)","PRAGMA user_version=1"})Run(sql);
            // Must follow the base statements, because its ALTERs, foreign keys and triggers refer
            // to those tables.
            UpgradeSessions();
        }
    }
}
