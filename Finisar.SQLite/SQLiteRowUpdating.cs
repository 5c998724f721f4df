/*
 * Handler signature that receives a sender and SQLiteRowUpdatingEventArgs.
 */
namespace Finisar.SQLite
{
	using System.Data.Common;
	public delegate void SQLiteRowUpdatingEventHandler(object sender, SQLiteRowUpdatingEventArgs e);
}
