/*
 * Handler signature that receives a sender and SQLiteRowUpdatedEventArgs.
 */
namespace Finisar.SQLite
{
	using System.Data.Common;
	public delegate void SQLiteRowUpdatedEventHandler(object sender, SQLiteRowUpdatedEventArgs e);
}
