/*
 * Stores settings, an event history, profiles and a file index in one SQLite database. The
 * constructor must run first: it creates the folder, switches the database to WAL and builds the
 * schema. Every call then opens its own connection and disposes it when the call ends. Calls that
 * write through Execute or SaveIndexBatch, and the ResetConfiguration and SaveProfile calls, are
 * serialized on one lock object. Profiles are kept as JSON text keyed by their Id, and index rows
 * are upserted by identity.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace PhotoDupeSearch.Storage;

public sealed class AppStore : IDisposable
{
    readonly string connectionString;
    /// <summary>
    /// Lock object for writes. C# locks are reentrant, so SaveProfile can call Execute while it
    /// already holds this lock.
    /// </summary>
    readonly object gate=new();
    public AppStore(string dbPath)
    {
        // GetFullPath makes a bare name such as "app.db" resolve to a full path, so
        // GetDirectoryName returns a real folder instead of an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        connectionString=new SqliteConnectionStringBuilder{DataSource=dbPath,Mode=SqliteOpenMode.ReadWriteCreate,DefaultTimeout=15,Pooling=false}.ToString();
        using SqliteConnection connection=Open();
        // WAL mode is stored in the database file. It is set before the transaction starts,
        // because SQLite cannot change the journal mode inside a transaction.
        using var init=connection.CreateCommand();init.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;";init.ExecuteNonQuery();
        using var tx=connection.BeginTransaction();
        using var c=connection.CreateCommand();c.Transaction=tx;c.CommandText="PRAGMA user_version";
        // A newly created file reports user_version 0.
        int version=Convert.ToInt32(c.ExecuteScalar());
        // Rejects any schema newer than 1 instead of writing to tables this code does not know.
        if(version>1)throw new InvalidDataException("Baza pochodzi z nowszej wersji aplikacji.");
        if(version==0)
        {
            // The tables and the version bump run in the same transaction. If creation fails, the
            // version stays 0 and the schema is built again on the next start.
            c.CommandText="CREATE TABLE Settings(Key TEXT PRIMARY KEY, Value TEXT NOT NULL);\nCREATE TABLE Events(Id INTEGER PRIMARY KEY AUTOINCREMENT, Time TEXT NOT NULL, Type TEXT NOT NULL, Detail TEXT NOT NULL);\nCREATE TABLE Profiles(Id TEXT PRIMARY KEY, Json TEXT NOT NULL);\nCREATE TABLE FileIndex(Identity TEXT PRIMARY KEY, Path TEXT NOT NULL, Length INTEGER NOT NULL, ModifiedUtcTicks INTEGER NOT NULL, Sha256 TEXT);\nPRAGMA user_version=1;";
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }
    SqliteConnection Open()
    {
        var connection=new SqliteConnection(connectionString);connection.Open();
        // busy_timeout and synchronous apply to one connection only, so they are set on every
        // open.
        using var command=connection.CreateCommand();command.CommandText="PRAGMA busy_timeout=15000; PRAGMA synchronous=FULL;";command.ExecuteNonQuery();
        return connection;
    }
    void Execute(string sql,params (string,object?)[] args)
    {
        // A null argument becomes DBNull.Value, so nullable columns receive SQL NULL.
        lock(gate){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var(n,v)in args)cmd.Parameters.AddWithValue(n,v??DBNull.Value);cmd.ExecuteNonQuery();}
    }
    public void ResetConfiguration()
    {
        lock(gate){using var c=Open();using var tx=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="DELETE FROM Settings; DELETE FROM Profiles;";cmd.ExecuteNonQuery();tx.Commit();}
    }
    /// <summary>
    /// Inserts a new key, or replaces the value when the key already exists.
    /// </summary>
    public void SaveSetting(string key,string value)=>Execute("INSERT INTO Settings VALUES($k,$v) ON CONFLICT(Key) DO UPDATE SET Value=$v",("$k",key),("$v",value));
    public IReadOnlyDictionary<string,string> GetSettings()
    {
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Key,Value FROM Settings";using var r=cmd.ExecuteReader();var values=new Dictionary<string,string>();
        while(r.Read())values.Add(r.GetString(0),r.GetString(1));return values;
    }
    public string GetSetting(string key,string defaultValue="")
    {
        // An unknown key makes ExecuteScalar return null, so defaultValue is returned.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Value FROM Settings WHERE Key=$k";cmd.Parameters.AddWithValue("$k",key);return cmd.ExecuteScalar() as string??defaultValue;
    }
    /// <summary>
    /// The round-trip "O" format is what lets GetEvents read the time back with
    /// DateTimeOffset.Parse.
    /// </summary>
    public void RecordEvent(string type,string detail)=>Execute("INSERT INTO Events(Time,Type,Detail) VALUES($t,$y,$d)",("$t",DateTimeOffset.UtcNow.ToString("O")),("$y",type),("$d",detail));
    public IReadOnlyList<HistoryEvent> GetEvents(int limit=1000)
    {
        // Returns the newest events first by Id. The limit is clamped, so 0 becomes 1 and 500000
        // becomes 100000.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Id,Time,Type,Detail FROM Events ORDER BY Id DESC LIMIT $n";cmd.Parameters.AddWithValue("$n",Math.Clamp(limit,1,100000));using var r=cmd.ExecuteReader();var list=new List<HistoryEvent>();
        while(r.Read())list.Add(new(r.GetInt64(0),DateTimeOffset.Parse(r.GetString(1)),r.GetString(2),r.GetString(3)));return list;
    }
    public void SaveProfile(Profile profile)
    {
        lock(gate)
        {
        profile.Validate();
        // Only enabled pairs are checked: the save is rejected when a source of either profile
        // overlaps the other's target. Comparing Ids skips the stored copy of the profile being
        // updated. The lock keeps this check and the write together.
        if(GetProfiles().Any(p=>p.Id!=profile.Id&&p.Enabled&&profile.Enabled&&(p.Target!=null&&profile.Sources.Any(s=>Profile.Overlaps(s,p.Target))||profile.Target!=null&&p.Sources.Any(s=>Profile.Overlaps(s,profile.Target)))))throw new ArgumentException("Profile tworzą konflikt źródeł i celów.");
        Execute("INSERT INTO Profiles VALUES($id,$j) ON CONFLICT(Id) DO UPDATE SET Json=$j",("$id",profile.Id.ToString()),("$j",JsonSerializer.Serialize(profile)));
        }
    }
    public IReadOnlyList<Profile> GetProfiles()
    {
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Json FROM Profiles";using var r=cmd.ExecuteReader();var list=new List<Profile>();
        while(r.Read())list.Add(JsonSerializer.Deserialize<Profile>(r.GetString(0))??throw new InvalidDataException("Nieprawidłowy profil."));return list;
    }
    public void DeleteProfile(Guid id)=>Execute("DELETE FROM Profiles WHERE Id=$id",("$id",id.ToString()));
    /// <summary>
    /// Writes schema version 1, which is the only version ImportProfiles accepts.
    /// </summary>
    public string ExportProfiles()=>JsonSerializer.Serialize(new ProfileExport(1,GetProfiles().ToArray()),new JsonSerializerOptions{WriteIndented=true});
    public int ImportProfiles(string json)
    {
        // Limits the size by character count before any parsing happens.
        if(json.Length>4_000_000)throw new InvalidDataException("Import jest za duży.");
        var export=JsonSerializer.Deserialize<ProfileExport>(json)??throw new InvalidDataException("Nieprawidłowy plik.");
        if(export.SchemaVersion!=1||export.Profiles==null||export.Profiles.Length>1000)throw new InvalidDataException("Nieobsługiwany schemat.");
        // Each imported profile gets a new Id, so the plain INSERT below cannot hit an existing
        // row. Each one also arrives disabled, with its action set to Report and its approval
        // cleared.
        var profiles=export.Profiles.Select(p=>p with{Id=Guid.NewGuid(),Enabled=false,Action="Report",DryRunApproval=null}).ToArray();
        // Every profile is validated before the transaction opens, so one bad profile stops the
        // import before anything is written.
        foreach(var p in profiles)p.Validate();
        using var c=Open();using var tx=c.BeginTransaction();
        foreach(var profile in profiles)
        {
            using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO Profiles VALUES($id,$j)";
            cmd.Parameters.AddWithValue("$id",profile.Id.ToString());cmd.Parameters.AddWithValue("$j",JsonSerializer.Serialize(profile));cmd.ExecuteNonQuery();
        }
        // The whole import commits at once or not at all. It returns the number of profiles added.
        tx.Commit();return profiles.Length;
    }
    public void SaveIndex(IndexEntry e)=>Execute("INSERT INTO FileIndex VALUES($i,$p,$l,$m,$h) ON CONFLICT(Identity) DO UPDATE SET Path=$p,Length=$l,ModifiedUtcTicks=$m,Sha256=$h",("$i",e.Identity),("$p",e.Path),("$l",e.Length),("$m",e.ModifiedUtcTicks),("$h",e.Sha256));
    public void SaveIndexBatch(IEnumerable<IndexEntry> entries)
    {
        lock(gate)
        {
            // One transaction covers the whole batch, and the upsert keeps the latest values for
            // each identity.
            using var c=Open();using var tx=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO FileIndex VALUES($i,$p,$l,$m,$h) ON CONFLICT(Identity) DO UPDATE SET Path=$p,Length=$l,ModifiedUtcTicks=$m,Sha256=$h";
            var identity=cmd.Parameters.Add("$i",Microsoft.Data.Sqlite.SqliteType.Text);var path=cmd.Parameters.Add("$p",Microsoft.Data.Sqlite.SqliteType.Text);var length=cmd.Parameters.Add("$l",Microsoft.Data.Sqlite.SqliteType.Integer);var modified=cmd.Parameters.Add("$m",Microsoft.Data.Sqlite.SqliteType.Integer);var hash=cmd.Parameters.Add("$h",Microsoft.Data.Sqlite.SqliteType.Text);
            // The command is prepared once and reused for every entry, with only the parameter
            // values changing.
            cmd.Prepare();
            // A null Sha256 is stored as SQL NULL. If the entries are empty, an empty transaction
            // commits.
            foreach(var e in entries){identity.Value=e.Identity;path.Value=e.Path;length.Value=e.Length;modified.Value=e.ModifiedUtcTicks;hash.Value=e.Sha256??(object)DBNull.Value;cmd.ExecuteNonQuery();}
            tx.Commit();
        }
    }
    /// <summary>
    /// Returns null when the identity has no row, and keeps a NULL Sha256 as null.
    /// </summary>
    public IndexEntry? GetIndex(string identity){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT Identity,Path,Length,ModifiedUtcTicks,Sha256 FROM FileIndex WHERE Identity=$i";cmd.Parameters.AddWithValue("$i",identity);using var r=cmd.ExecuteReader();return r.Read()?new(r.GetString(0),r.GetString(1),r.GetInt64(2),r.GetInt64(3),r.IsDBNull(4)?null:r.GetString(4)):null;}
    public void Dispose(){}
    /// <summary>
    /// Wrapper used for exporting and importing profiles. SchemaVersion guards the import.
    /// </summary>
    sealed record ProfileExport(int SchemaVersion,Profile[] Profiles);
}
