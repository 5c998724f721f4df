// Stand-in for the outside Finisar.SQLite command (see SQLiteConnection.cs): handed on to Mono.Data.Sqlite.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteCommand : IDbCommand
	{
		private SQLiteConnection owner;
		private SqliteCommand command;

		internal SQLiteCommand(SQLiteConnection connection)
		{
			owner = connection;
			command = connection.connection.CreateCommand();
		}

		public string CommandText { get { return command.CommandText; } set { command.CommandText = value; } }
		public int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }
		public CommandType CommandType { get { return command.CommandType; } set { command.CommandType = value; } }
		public IDbConnection Connection { get { return owner.connection; } set { } }
		public IDataParameterCollection Parameters { get { return command.Parameters; } }
		public IDbTransaction Transaction { get { return owner.transaction; } set { } }
		public UpdateRowSource UpdatedRowSource { get { return command.UpdatedRowSource; } set { command.UpdatedRowSource = value; } }

		public IDbDataParameter CreateParameter()
		{
			return command.CreateParameter();
		}

		// Returns the number of rows changed.
		public int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}

		// Each reader runs on its own copy of the command, so a command may open a second reader before
		// the first is closed.
		public SQLiteDataReader ExecuteReader()
		{
			return new SQLiteDataReader(((SqliteCommand)command.Clone()).ExecuteReader());
		}

		IDataReader IDbCommand.ExecuteReader()
		{
			return ExecuteReader();
		}

		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior)
		{
			return ExecuteReader();
		}

		public object ExecuteScalar()
		{
			return command.ExecuteScalar();
		}

		public void Prepare()
		{
		}

		public void Cancel()
		{
		}

		public void Dispose()
		{
			command.Dispose();
		}
	}
}
