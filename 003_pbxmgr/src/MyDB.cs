/*
 * Routes the program's database calls to either a local SQLite file or SQL Server, chosen by the
 * static UsingSQLite flag, and keeps the SQLite schema up to date. ConnectDB sets the connection
 * string of the chosen helper. On SQLite it then calls CheckDBVer, which reads the stored version
 * and passes it to UpdateDb. UpdateDb builds one list of schema and version-table statements for
 * that version and runs the list as a batch. The other static methods forward queries to
 * DbHelperSQLite or DbHelperSQL. UsingSQLite must be set before any of these calls, because every
 * method checks it.
 */
#region 命名空间
using System;
using System.Collections;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.SQLite;
using pbxmgr.Utils;
#endregion

namespace pbxmgr
{
  /// <summary>
  /// Holds only static members. All state lives in the static fields at the end of the class and in
  /// the two helpers' connection strings.
  /// </summary>
  public class MyDB
  {


    /// <summary>
    /// 数据库连接
    /// </summary>
    public static void ConnectDB()
    {
      // The flag is read at call time. If it is changed after ConnectDB, later calls go to a
      // helper whose connection string may never have been set.
      if (MyDB.UsingSQLite)
      {
        // The database file sits in the application's base directory. SQLite creates the file on
        // first open if it is absent, so the version check below finds no tables and UpdateDb
        // initialises it.
        DbHelperSQLite.connectionString = "Data Source=" + System.AppDomain.CurrentDomain.BaseDirectory + @"pbxrecorddb.db";
        // Only the SQLite path checks and upgrades the schema. The SQL Server database is used as
        // configured.
        CheckDBVer();
      }
      else
      {
        DbHelperSQL.connectionString = App.Config.ConnectionString;
        App.log.Debug("connect to sql server {0}", DbHelperSQL.connectionString);
      }
    }

    /// <summary>
    /// 检查当前DB版本，如果版本过低就更新
    /// </summary>
    /// <returns></returns>
    public static int CheckDBVer()
    {
      // Reads the Info column of the version table. Branches that create the table insert one row,
      // and later branches update every row, so normally there is one row.
      string sql = "select Info from version";
      string version = "";
      try
      {
        DataSet ds = DbHelperSQLite.Query(sql);
        if (ds.Tables.Count > 0)
        {
          // A missing version table makes the query throw. A table with no rows makes Rows[0]
          // throw. In both cases version stays "" and the catch below runs UpdateDb(""), which
          // initialises a database with no tables and upgrades one from before 1.0.1.
          version = (string)ds.Tables[0].Rows[0][0];
        }
        // The versions are compared as strings, not parsed. For the dotted single-digit versions
        // used here, the order matches numeric order: "1.0.7" against DBVER "1.0.9" gives a
        // negative result, so UpdateDb runs.
        if (String.Compare(version, MyDB.DBVER) >= 0)
        {
          App.log.Debug("Current pbxrecorddb version:{0}, no need to upgrade", version);
        }
        else
        {
          App.log.Debug("Current pbxrecorddb version:{0}, need to upgrade", version);
          UpdateDb(version);
        }
      }
      catch (Exception e)
      {
        // Any failure in the query or in the comparison lands here. UpdateDb is then still called
        // with whatever version was read before the failure.
        App.log.Warn("check db version fail, {0}", e.Message);
        App.log.Debug("Current pbxrecorddb version:{0}, need to upgrade", version);
        UpdateDb(version);
      }

      // Always returns 0, whatever the outcome. Upgrade failures are not reported through the
      // return value.
      return 0;
    }

    /// <summary>
    /// 升级数据库
    /// </summary>
    public static void UpdateDb(string version)
    {
      // Statements are collected first and executed together at the end, so the order they are
      // added is the order they run.
      ArrayList sqlList = new ArrayList();
      string sql = "";
      App.log.Debug("current db version " + version);
      // New database (no records table yet): creates every table at its current shape and records
      // DBVER in a new version row.
      if (version == "" && !DbHelperSQLite.Exists("select name from sqlite_master where type='table' and name='records'"))
      {
        App.log.Debug("pbxrecorddb need init the info of version - {0}", MyDB.DBVER);
        sql = "CREATE TABLE version(Info varchar(10),Time varchar(20), id varchar(20));";
        sqlList.Add(sql);

        sql = "CREATE TABLE [devices] ([id] INTEGER, [name] TEXT, [address] TEXT, [domain] TEXT, [password] TEXT, [mac] TEXT, Namepwd TEXT default '123456', dectype INT default 1, savepath TEXT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE p2pdevices(id INTEGER PRIMARY KEY   AUTOINCREMENT,ip TEXT,deviceid TEXT,invitecode TEXT,fsppassword TEXT, mac TEXT,name TEXT,downdate TEXT, timespan  INTEGER, updbdate TEXT, Namepwd TEXT default '123456', dectype INT default 2, savepath TEXT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE[records]([device] text, [cpn] text, [cdpn] text, [retime] text, [duration] text, [filename] text, [fullpath] text NOT NULL, [flag] BOOLEAN DEFAULT 1, rectype INT default 0);";
        sqlList.Add(sql);

        sql = "CREATE UNIQUE INDEX[filename_index] ON[records]([filename]);";
        sqlList.Add(sql);

        sql = "CREATE INDEX[retime_index] ON[records] ([retime] DESC);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [record_count] ([time] INTEGER, [avg_conn] INT, [max_conn] INT, [recv_count] INT, [finish_count] INT, [record_count] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE[voicemail] ([device] text, [cpn] text,[cdpn] text, [retime] text, [duration] text, [filename] text,[fullpath] text NOT NULL, [flag] BOOLEAN DEFAULT 1, CONSTRAINT[sqlite_autoindex_voicemail_1] PRIMARY KEY([retime] DESC, [device], [filename]));";
        sqlList.Add(sql);

        sql = "CREATE INDEX[filename_index_1] ON[voicemail] ([filename]);";
        sqlList.Add(sql);

        // This INSERT comes after CREATE TABLE version in the list, because it needs that table to
        // exist.
        sql = string.Format("INSERT INTO version (Info,Time) VALUES('{0}','{1}');", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);

        sql = "CREATE TABLE userinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,UserName varchar(10),UserPassword varchar(20),ExtensionInfo varchar(100),Token varchar(50),LoginTime TEXT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE personinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,ExtAccount varchar(20),PersonName varchar(10),PersonPhone varchar(20),Position varchar(10),OrganizationName varchar(20),ClassName varchar(20),Remark varchar(100));";
        sqlList.Add(sql);

        sql = "CREATE TABLE organizationinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,OrganizationName varchar(20),ClassName varchar(20));";
        sqlList.Add(sql);

        // Seeds one userinfo row with the literal values shown. It must follow the CREATE TABLE
        // userinfo statement above it.
        sql = "INSERT INTO userinfo (UserName,UserPassword,ExtensionInfo) VALUES('admin','123456','all');";
        sqlList.Add(sql);

        // Setting the version to DBVER makes the chain below skip every branch.
        version = MyDB.DBVER;

        // Runs the initialisation batch now and clears the list. The final ExecuteSqlTran at the
        // end of the method then receives an empty list, because every later branch is skipped.
        DbHelperSQLite.ExecuteSqlTran(sqlList);
        sqlList.Clear();

      }
      // Only one branch of this else-if chain runs. Each branch therefore repeats every step of
      // the newer branches below it, so a database at any old version reaches the 1.0.7 shape in
      // one pass. A new step must be added to every earlier branch as well as its own. The 1.0.9
      // step after the chain runs for every version below 1.0.9.
      if (String.Compare(version, "1.0.1") < 0)
      {
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.1");

        // Databases older than 1.0.1 had no version table, so this branch creates it. It also
        // inserts a row instead of updating one.
        sql = "CREATE TABLE version(Info varchar(10),Time varchar(20), id varchar(20));";
        sqlList.Add(sql);

        // Creates p2pdevices without the Namepwd, dectype and savepath columns. The ALTER
        // statements later in this branch add them, so p2pdevices matches the shape built for a
        // new database.
        sql = "CREATE TABLE p2pdevices(id INTEGER PRIMARY KEY   AUTOINCREMENT,ip TEXT,deviceid TEXT,invitecode TEXT,fsppassword TEXT, mac TEXT,name TEXT,downdate TEXT, timespan  INTEGER, updbdate TEXT);";
        sqlList.Add(sql);

        sql = "ALTER TABLE devices ADD COLUMN Namepwd TEXT default '123456';";
        sqlList.Add(sql);

        sql = "ALTER TABLE p2pdevices ADD COLUMN Namepwd TEXT default '123456';";
        sqlList.Add(sql);

        // Unlike the later branches, this branch creates voicemail without the composite primary
        // key on retime, device and filename.
        sql = "CREATE TABLE [voicemail] ([device] text, [cpn] text,[cdpn] text, [retime] text, [duration] text, [filename] text,[fullpath] text NOT NULL, [flag] BOOLEAN DEFAULT 1);";
        sqlList.Add(sql);

        sql = "CREATE INDEX [filename_index_1] ON [voicemail] ([filename]);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [record_count] ([time] INTEGER, [avg_conn] INT, [max_conn] INT, [recv_count] INT, [finish_count] INT, [record_count] INT);";
        sqlList.Add(sql);


        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        // INSERT is used because the version table created above is empty. The 1.0.9 step after
        // the chain then updates this same row.
        sql = string.Format("INSERT INTO version (Info,Time) VALUES('{0}','{1}');", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      else if (String.Compare(version, "1.0.2") < 0)
      {
        // Reached for a stored version at or above 1.0.1 but below 1.0.2. The version table
        // already exists, so this branch ends with an UPDATE.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.2");
        sql = "ALTER TABLE devices ADD COLUMN Namepwd TEXT default '123456';";
        sqlList.Add(sql);

        sql = "ALTER TABLE p2pdevices ADD COLUMN Namepwd TEXT default '123456';";
        sqlList.Add(sql);

        sql = "CREATE TABLE [voicemail] ([device] text, [cpn] text,[cdpn] text, [retime] text, [duration] text, [filename] text,[fullpath] text NOT NULL, [flag] BOOLEAN DEFAULT 1,CONSTRAINT[sqlite_autoindex_voicemail_1] PRIMARY KEY([retime] DESC, [device], [filename]));";
        sqlList.Add(sql);

        sql = "CREATE INDEX [filename_index_1] ON [voicemail] ([filename]);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [record_count] ([time] INTEGER, [avg_conn] INT, [max_conn] INT, [recv_count] INT, [finish_count] INT, [record_count] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);

        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        // The UPDATE has no WHERE clause, so it rewrites every row of the version table to DBVER.
        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);

      }
      else if (String.Compare(version, "1.0.3") < 0)
      {
        // Same steps as the 1.0.2 branch minus the devices Namepwd column, which a 1.0.2 database
        // already has.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.3");
        sql = "ALTER TABLE p2pdevices ADD COLUMN Namepwd TEXT default '123456';";
        sqlList.Add(sql);

        sql = "CREATE TABLE [voicemail] ([device] text, [cpn] text,[cdpn] text, [retime] text, [duration] text, [filename] text,[fullpath] text NOT NULL, [flag] BOOLEAN DEFAULT 1,CONSTRAINT[sqlite_autoindex_voicemail_1] PRIMARY KEY([retime] DESC, [device], [filename]));";
        sqlList.Add(sql);

        sql = "CREATE INDEX [filename_index_1] ON [voicemail] ([filename]);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [record_count] ([time] INTEGER, [avg_conn] INT, [max_conn] INT, [recv_count] INT, [finish_count] INT, [record_count] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);

        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      else if (String.Compare(version, "1.0.4") < 0)
      {
        // From here each branch drops the steps its starting version already has. A 1.0.3 database
        // already has voicemail, so this branch begins with record_count.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.4");
        sql = "CREATE TABLE [record_count] ([time] INTEGER, [avg_conn] INT, [max_conn] INT, [recv_count] INT, [finish_count] INT, [record_count] INT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);

        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      else if (String.Compare(version, "1.0.5") < 0)
      {
        // Example: a stored version of "1.0.4" compares at or above "1.0.1" through "1.0.4" and
        // below "1.0.5", so it lands here. It gets historycount, the rectype and dectype columns,
        // failrecord and the savepath columns.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.5");

        sql = "CREATE TABLE [historycount]([date] TEXT, [device] TEXT,[count] INT);";
        sqlList.Add(sql);

        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      else if (String.Compare(version, "1.0.6") < 0)
      {
        // Reached from 1.0.5. Only the historycount creation is dropped compared with the branch
        // above.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.6");
        sql = "ALTER TABLE records ADD COLUMN rectype INT default 0;";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN dectype INT default 1;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN dectype INT default 2;";
        sqlList.Add(sql);
        sql = "CREATE TABLE [failrecord]( [device] TEXT,[date] TEXT,[filename] TEXT,[downcount] INT);";
        sqlList.Add(sql);
        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      else if (String.Compare(version, "1.0.7") < 0)
      {
        // Reached from 1.0.6. Only the two savepath columns remain to be added.
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.7");

        sql = "ALTER TABLE devices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);
        sql = "ALTER TABLE p2pdevices ADD COLUMN savepath TEXT;";
        sqlList.Add(sql);

        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);
      }
      // Runs after whichever branch above was taken, in the same batch. A 1.0.1-era database
      // therefore gets both its chain statements and the userinfo, personinfo and organizationinfo
      // tables.
      if(String.Compare(version, "1.0.8") < 0 || String.Compare(version, "1.0.9") < 0)
      {
        App.log.Debug("pbxrecorddb need update the info of version - 1.0.9");
        sql = "CREATE TABLE userinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,UserName varchar(10),UserPassword varchar(20),ExtensionInfo varchar(100),Token varchar(50),LoginTime TEXT);";
        sqlList.Add(sql);

        sql = "CREATE TABLE personinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,ExtAccount varchar(20),PersonName varchar(10),PersonPhone varchar(20),Position varchar(10),OrganizationName varchar(20),ClassName varchar(20),Remark varchar(100));";
        sqlList.Add(sql);

        sql = "CREATE TABLE organizationinfo(id INTEGER PRIMARY KEY   AUTOINCREMENT,OrganizationName varchar(20),ClassName varchar(20));";
        sqlList.Add(sql);

        // The version is set to DBVER again here, so the stored version ends at DBVER whichever
        // branch ran first.
        sql = string.Format("update version set Info='{0}',Time='{1}';", MyDB.DBVER, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sqlList.Add(sql);

        // Inserted after CREATE TABLE userinfo in this list, matching the row seeded for a new
        // database.
        sql = "INSERT INTO userinfo (UserName,UserPassword,ExtensionInfo) VALUES('admin','123456','all');";
        sqlList.Add(sql);

      }
        
      // Executes everything collected for an existing database. For a new database the list is
      // already empty at this point.
      DbHelperSQLite.ExecuteSqlTran(sqlList);
    }

    /// <summary>
    /// 是否存在
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static bool Exist(string sql, params SQLiteParameter[] parameters)
    {
      // Callers always pass SQLite parameters. On SQL Server they are converted per call by
      // SqlParameters.
      if (MyDB.UsingSQLite)
      {
        return DbHelperSQLite.Exists(sql, parameters);
      }
      else
      {
        return DbHelperSQL.Exists(sql, SqlParameters(parameters));
      }
    }

    /// <summary>
    /// Copies only each parameter's name and value into a new SqlParameter. Other settings such as
    /// type or size are not carried over, so SQL Server infers the type from the value. An empty
    /// params array gives an empty result.
    /// </summary>
    static SqlParameter[] SqlParameters(SQLiteParameter[] parameters)
    {
      return Array.ConvertAll(parameters, p => new SqlParameter(p.ParameterName, p.Value));
    }

    /// <summary>
    /// 执行ExecuteSql
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static void ExecuteSql(string sql, params SQLiteParameter[] parameters)
    {
      // The statement text is logged before it runs. Parameter values are not logged.
      App.log.Debug("execute sql:{0}", sql);
      try
      {
        if (MyDB.UsingSQLite)
        {
          DbHelperSQLite.ExecuteSql(sql, parameters);
        }
        else
        {
          DbHelperSQL.ExecuteSql(sql, SqlParameters(parameters));
        }
      }
      catch(Exception e)
      {
        // Failures are caught and logged at debug level only. The caller cannot tell from this
        // method whether the statement ran.
        App.log.Debug("execute sql:{0} fail {1}", sql, e.Message);
      }
    }
  
    /// <summary>
    /// ExecuteReader
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static System.Data.Common.DbDataReader ExecuteReader(string sql)
    {
      // Unlike Exist and ExecuteSql, this method takes no parameters, so any values must already
      // be part of the sql text.
      if (MyDB.UsingSQLite)
      {
        return DbHelperSQLite.ExecuteReader(sql);
      }
      else
      {
        return DbHelperSQL.ExecuteReader(sql);
      }
    }

    /// <summary>
    /// 获取单一值
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static object GetSingle(string sql)
    {
      // Returns whatever the selected helper returns for the first column of the first row. The
      // caller casts it.
      if (MyDB.UsingSQLite)
      {
        return DbHelperSQLite.GetSingle(sql);
      }
      else
      {
        return DbHelperSQL.GetSingle(sql);
      }
    }

    /// <summary>
    /// 批量执行SQL语句
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static void ExecuteSqlTran(ArrayList sqlStringList)
    {
      // Passes the whole list to the chosen helper in one call. UpdateDb calls DbHelperSQLite
      // directly instead, because schema upgrades apply only to SQLite.
      if (MyDB.UsingSQLite)
      {
        DbHelperSQLite.ExecuteSqlTran(sqlStringList);
      }
      else
      {
        DbHelperSQL.ExecuteSqlTran(sqlStringList);
      }
    }

    /// <summary>
    /// Target schema version. CheckDBVer compares the stored version against it as a string. If it
    /// is raised, UpdateDb needs a step for the new version, and the steps that write the version
    /// row will then record the new value.
    /// </summary>
    public static string DBVER = "1.0.9";

    public static System.Collections.ArrayList ToDoSql = new ArrayList();

    /// <summary>
    /// Defaults to false, which selects SQL Server. It must be set before ConnectDB, since both
    /// ConnectDB and every forwarding method here branch on it.
    /// </summary>
    public static bool UsingSQLite = false;
  }
}
