// Stand-in for the outside Finisar.SQLite ADO.NET provider (not served by any registry): the members IxteTix
// calls, handed on to Mono.Data.Sqlite (SQLite 3) with the Finisar behaviour the callers rely on.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	public class SQLiteConnection : IDisposable
	{
		internal SqliteConnection connection;
		internal SQLiteTransaction transaction;

		// Only "Data Source" is taken from a Finisar connection string; busy waits last up to a minute.
		public SQLiteConnection(string connectionString)
		{
			string file = connectionString;
			foreach (string part in connectionString.Split(';'))
			{
				string[] pair = part.Split(new char[] { '=' }, 2);
				if (pair.Length == 2 && pair[0].Trim().ToLower() == "data source")
				{
					file = pair[1].Trim();
				}
			}
			connection = new SqliteConnection("Data Source=" + file + ";Version=3;Default Timeout=60");
		}

		public void Open()
		{
			connection.Open();
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand(this);
		}

		// A deferred BEGIN: commands of this connection join it whether or not they were created before.
		public IDbTransaction BeginTransaction()
		{
			if (transaction != null)
			{
				throw new NotSupportedException("Only one transaction per connection.");
			}
			Execute("BEGIN");
			transaction = new SQLiteTransaction(this);
			return transaction;
		}

		// Closing rolls back a transaction that was not committed.
		public void Close()
		{
			if (transaction != null && connection.State == ConnectionState.Open)
			{
				transaction = null;
				Execute("ROLLBACK");
			}
			connection.Close();
		}

		public void Dispose()
		{
			Close();
		}

		internal void Execute(string sql)
		{
			using (SqliteCommand command = connection.CreateCommand())
			{
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}
	}

	public class SQLiteTransaction : IDbTransaction
	{
		private SQLiteConnection owner;

		internal SQLiteTransaction(SQLiteConnection connection)
		{
			owner = connection;
		}

		public IDbConnection Connection { get { return owner.connection; } }
		public IsolationLevel IsolationLevel { get { return IsolationLevel.Serializable; } }

		public void Commit()
		{
			End("COMMIT");
		}

		public void Rollback()
		{
			End("ROLLBACK");
		}

		public void Dispose()
		{
			if (owner.transaction == this)
			{
				Rollback();
			}
		}

		private void End(string sql)
		{
			if (owner.transaction != this)
			{
				throw new InvalidOperationException("The transaction is no longer active.");
			}
			owner.transaction = null;
			owner.Execute(sql);
		}
	}
}
