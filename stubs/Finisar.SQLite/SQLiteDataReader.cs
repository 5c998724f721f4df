// Stand-in for the outside Finisar.SQLite data reader (see SQLiteConnection.cs): GetString gives "" for NULL
// and the text of any value, GetInt32 parses text, as Finisar did.
using System;
using System.Data;
using System.Globalization;

namespace Finisar.SQLite
{
	public class SQLiteDataReader : IDataReader
	{
		private IDataReader reader;

		internal SQLiteDataReader(IDataReader dataReader)
		{
			reader = dataReader;
		}

		public string GetString(int i)
		{
			if (reader.IsDBNull(i))
			{
				return "";
			}
			return Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
		}

		public int GetInt32(int i)
		{
			if (reader.IsDBNull(i))
			{
				return 0;
			}
			object value = reader.GetValue(i);
			if (value is string)
			{
				return int.Parse(((string)value).Trim(), CultureInfo.InvariantCulture);
			}
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		public bool Read() { return reader.Read(); }
		public void Close() { reader.Close(); }
		public void Dispose() { reader.Dispose(); }
		public bool IsDBNull(int i) { return reader.IsDBNull(i); }
		public int Depth { get { return reader.Depth; } }
		public bool IsClosed { get { return reader.IsClosed; } }
		public int RecordsAffected { get { return reader.RecordsAffected; } }
		public int FieldCount { get { return reader.FieldCount; } }
		public object this[int i] { get { return reader[i]; } }
		public object this[string name] { get { return reader[name]; } }
		public DataTable GetSchemaTable() { return reader.GetSchemaTable(); }
		public bool NextResult() { return reader.NextResult(); }
		public bool GetBoolean(int i) { return reader.GetBoolean(i); }
		public byte GetByte(int i) { return reader.GetByte(i); }
		public long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes(i, offset, buffer, bufferOffset, length); }
		public char GetChar(int i) { return reader.GetChar(i); }
		public long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) { return reader.GetChars(i, offset, buffer, bufferOffset, length); }
		public IDataReader GetData(int i) { return reader.GetData(i); }
		public string GetDataTypeName(int i) { return reader.GetDataTypeName(i); }
		public DateTime GetDateTime(int i) { return reader.GetDateTime(i); }
		public decimal GetDecimal(int i) { return reader.GetDecimal(i); }
		public double GetDouble(int i) { return reader.GetDouble(i); }
		public Type GetFieldType(int i) { return reader.GetFieldType(i); }
		public float GetFloat(int i) { return reader.GetFloat(i); }
		public Guid GetGuid(int i) { return reader.GetGuid(i); }
		public short GetInt16(int i) { return reader.GetInt16(i); }
		public long GetInt64(int i) { return reader.GetInt64(i); }
		public string GetName(int i) { return reader.GetName(i); }
		public int GetOrdinal(string name) { return reader.GetOrdinal(name); }
		public object GetValue(int i) { return reader.GetValue(i); }
		public int GetValues(object[] values) { return reader.GetValues(values); }
	}
}
