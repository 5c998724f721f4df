/*
 * Declares the row-update event delegates and two internal interfaces over a SQLite engine.
 * isqlite opens, closes and runs SQL on a database, and its compile method yields an isqlite_vm.
 * That object binds parameters, is stepped and reset, and reads column names, types and typed
 * values.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Finisar.SQLite
{
	#region Delegates
	public delegate void SQLiteRowUpdatedEventHandler (object sender, RowUpdatedEventArgs e);
	public delegate void SQLiteRowUpdatingEventHandler (object sender, RowUpdatingEventArgs e);
	#endregion

	#region Internal Interfaces
	interface isqlite {
		void open( string filename );
		void close( );
		void exec( String sql );
		int last_statement_changes();
		void busy_timeout( int ms );
		isqlite_vm compile(string zSql );
	}

	/// <summary>
	/// Because it extends IDisposable, each compiled statement can be disposed once the caller is
	/// done with it.
	/// </summary>
	interface isqlite_vm : IDisposable {
		int step();
		void reset();
		void bind(int idx, IDbDataParameter p);
		int GetColumnCount();
		string GetColumnName(int iCol);
		string GetColumnType(int iCol);
		bool IsColumnNull(int iCol);
		bool IsColumnEmptyString(int iCol);
		string GetColumnValue(int iCol);
		int GetColumnInt(int iCol);
		long GetColumnLong(int iCol);
		double GetColumnDouble(int iCol);
		decimal GetColumnDecimal(int iCol);
		DateTime GetColumnDateTime(int iCol);
		long GetColumnBytes (int iCol, long fieldOffset, byte[] buffer, int bufferoffset, int length);
	}
	#endregion

}
