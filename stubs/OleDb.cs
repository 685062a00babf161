// Stand-in for the System.Data.OleDb types that the site calls: Mono does not implement OleDb and no
// OLE DB provider exists off Windows. Each statement goes on, as written, to SQLite through Mono.Data.Sqlite,
// its ? placeholders bound in the order the parameters were added, as OLE DB binds them.
using System;
using System.Collections;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public enum OleDbType
	{
		Boolean,
		Char,
		Date,
		Integer,
		VarChar
	}

	public class OleDbConnection
	{
		internal SqliteConnection Sqlite;

		public OleDbConnection(string connectionString)
		{
			Sqlite = new SqliteConnection(connectionString);
		}

		public void Open()
		{
			Sqlite.Open();
		}
	}

	public class OleDbCommand : IDisposable
	{
		private SqliteCommand command;
		public OleDbParameterCollection Parameters;

		public OleDbCommand(string cmdText, OleDbConnection connection)
		{
			command = new SqliteCommand(cmdText, connection.Sqlite);
			Parameters = new OleDbParameterCollection(command.Parameters);
		}

		public object ExecuteScalar()
		{
			return command.ExecuteScalar();
		}

		public int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}

		public void Dispose()
		{
			command.Dispose();
		}
	}

	public class OleDbParameterCollection
	{
		private SqliteParameterCollection parameters;
		private Hashtable byName = new Hashtable();

		internal OleDbParameterCollection(SqliteParameterCollection parameters)
		{
			this.parameters = parameters;
		}

		public SqliteParameter Add(string name, OleDbType type)
		{
			SqliteParameter parameter = new SqliteParameter();	// unnamed: bound to the next ?
			parameters.Add(parameter);
			byName[name] = parameter;
			return parameter;
		}

		public SqliteParameter this[string name]
		{
			get { return (SqliteParameter)byName[name]; }
		}
	}
}
