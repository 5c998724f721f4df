// Stand-ins for the native SQLite 2 handles that the library's Module declares and the rows-updated event data its
// delegates name; nothing calls them.
using System.Data;
using System.Data.Common;

internal struct sqlite
{
}

internal struct sqlite_vm
{
}

namespace Finisar.SQLite
{
	public class SQLiteRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		public SQLiteRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(row, command, statementType, tableMapping)
		{
		}
	}

	public class SQLiteRowUpdatingEventArgs : RowUpdatingEventArgs
	{
		public SQLiteRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
			: base(row, command, statementType, tableMapping)
		{
		}
	}
}
