// Stand-in for System.Data.OleDb, compiled into TreeDB off Windows, where there is no OLE DB provider:
// only the members TreeDB calls, handing the work on to SQLite through Mono.Data.Sqlite.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal SqliteConnection Sqlite;

		public OleDbConnection(string connectionString)
		{
			Sqlite = new SqliteConnection(connectionString);
		}

		public ConnectionState State
		{
			get { return Sqlite.State; }
		}

		public void Open()
		{
			Sqlite.Open();
		}

		public void Close()
		{
			Sqlite.Close();
		}

		public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			return new OleDbTransaction(this, Sqlite.BeginTransaction(isolationLevel));
		}
	}

	public class OleDbTransaction
	{
		internal SqliteTransaction Sqlite;
		private OleDbConnection connection;

		internal OleDbTransaction(OleDbConnection connection, SqliteTransaction sqlite)
		{
			this.connection = connection;
			Sqlite = sqlite;
		}

		// null once the transaction is committed or rolled back
		public OleDbConnection Connection
		{
			get { return Sqlite.Connection == null ? null : connection; }
		}

		public void Commit()
		{
			Sqlite.Commit();
		}

		public void Rollback()
		{
			Sqlite.Rollback();
		}
	}

	public class OleDbCommand
	{
		public OleDbConnection Connection;
		public OleDbTransaction Transaction;
		public string CommandText;
		public OleDbParameterCollection Parameters = new OleDbParameterCollection();

		public OleDbCommand()
		{
		}

		public OleDbCommand(string commandText)
		{
			CommandText = commandText;
		}

		private SqliteCommand ToSqlite()
		{
			SqliteCommand command = new SqliteCommand(CommandText, Connection.Sqlite, Transaction == null ? null : Transaction.Sqlite);
			foreach (object value in Parameters.Values)
				command.Parameters.AddWithValue(null, value);
			return command;
		}

		public int ExecuteNonQuery()
		{
			return ToSqlite().ExecuteNonQuery();
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(ToSqlite().ExecuteReader());
		}
	}

	// OLE DB binds parameters by position, to the ? marks in order: their names are not used
	public class OleDbParameterCollection
	{
		internal Collections.ArrayList Values = new Collections.ArrayList();

		public void AddWithValue(string parameterName, object value)
		{
			Values.Add(value);
		}
	}

	public class OleDbDataReader
	{
		private SqliteDataReader reader;

		internal OleDbDataReader(SqliteDataReader reader)
		{
			this.reader = reader;
		}

		public bool Read()
		{
			return reader.Read();
		}

		public string GetString(int ordinal)
		{
			return reader.GetString(ordinal);
		}

		public int GetInt32(int ordinal)
		{
			return reader.GetInt32(ordinal);
		}
	}
}
