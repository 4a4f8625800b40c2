/*
 * Reads a scrambled connection string from Script\DataBase.dat under the application base
 * directory and keeps it in a static field that every query helper uses. Each Execute method gets
 * a new connection from getSqlConnection, opens it, builds a SqlCommand whose parameters
 * AddParameter converts from the nested Parameter type, and closes the connection before
 * returning. ExecuteNonQuery and the three stored-procedure methods that take Parameter arrays run
 * inside a transaction that is committed on success and rolled back on failure. Errors raised
 * during execution are rethrown as a plain Exception carrying only the message, and output values
 * are copied into the caller's OutputParameter afterwards.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

public class DBHelper
{
	/// <summary>
	/// Filled once, when the class is first used; the setter can replace it later. It is empty when
	/// the Script directory does not exist.
	/// </summary>
	public static string _connectionStr = LoadReleaseConnectionString();
	public static string connectionStr
	{
		get
		{
			return _connectionStr;
		}
		set
		{
			_connectionStr = value;
		}
	}
	#region 加载数据库配置文件信息，而不再是获取配置文件中的connectionStr段
	private static string LoadReleaseConnectionString()
    {
        try
        {
            // Resolved against the application base directory, not the current working directory.
            string dataBaseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Script\\DataBase.dat");
            byte[] buffer;
            using (Stream stream = new FileStream (dataBaseFilePath,FileMode.Open,FileAccess.Read,FileShare.Read))
            {
                buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
            }
            return DecryptConnStr(buffer);
        }
        catch (DirectoryNotFoundException)
        {
            return String.Empty;
        }
    }

	//解密数据库配置文件信息
	public static string DecryptConnStr(byte[] buffer)
	{
		// The length defaults to the whole buffer and is cut at the first carriage return (byte
		// 13), so only the first line is decoded. For example, a file holding "QUJD\r\n" gives a
		// length of 4.
		int length = buffer.Length;
		int i = 0;
		while (i < buffer.Length)
		{
			if (buffer[i] == 13)
			{
				length = i;
				break;
			}
			i++;
		}
		string s = Encoding.Default.GetString(buffer, 0, length);
		try
		{
			// If the first line is valid Base64, buffer becomes the decoded bytes. Otherwise the
			// exception is swallowed and buffer keeps the raw file bytes, including anything after
			// the first line.
			buffer = Convert.FromBase64String(s);
		}
		catch
		{
		}
		// XOR with 128 flips the top bit of each byte, so 0xC1 becomes 0x41. Applying the same
		// step twice restores the input.
		for (i = 0; i < buffer.Length; i++)
		{
			buffer[i] = (byte)(buffer[i] ^ 128);
		}
		s = Encoding.Default.GetString(buffer, 0, buffer.Length);
		// SqlConnection rejects a Provider keyword, so this OLE DB prefix is removed.
		return s.Replace("Provider=SQLOLEDB.1;", "");
	}
	#endregion
	/// <summary>
	/// Returns a new connection that is not yet open. The caller opens and disposes it.
	/// </summary>
	public static SqlConnection getSqlConnection()
	{
		try
		{
			return new SqlConnection(connectionStr);
		}
		catch (Exception ex)
		{
			throw new Exception(ex.Message);
		}
	}

	/// <summary>
	/// Runs the text as one command in its own transaction. Any failure rolls back and throws.
	/// </summary>
	public static int ExecuteNonQuery(string CommandText, params Parameter[] Params)
	{
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			SqlCommand cmd = new SqlCommand(CommandText, conn);
			AddParameter(ref cmd, Params);
			SqlTransaction tran = conn.BeginTransaction();
			cmd.Transaction = tran;
			bool Ok = false;
			try
			{
				cmd.ExecuteNonQuery();
				tran.Commit();
				Ok = true;
			}
			catch (Exception ex)
			{
				tran.Rollback();
				Ok = false;
				throw new Exception(ex.Message);
			}
			finally
			{
				cmd.Dispose();
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
			}
			// Reaching this line means the commit succeeded, because the catch block always
			// throws.
			return (Ok) ? 0 : -2;
		}
	}
	/// <summary>
	/// Takes no parameters, so the text must be complete. It returns the first table that Fill
	/// produced.
	/// </summary>
	public static DataTable ExecuteDataTable(string CommandText)
	{
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			DataSet dsRet = new DataSet();
			SqlCommand cmd = new SqlCommand(CommandText, conn);
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			try
			{
				da.Fill(dsRet);
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			finally
			{
				cmd.Dispose();
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
			}
			return dsRet.Tables[0];
		}
	}
	/// <summary>
	/// Returns the first column of the first row. The finally block still closes the connection
	/// when the try block returns.
	/// </summary>
	public static object ExecuteScalar(string CommandText, params Parameter[] Params)
	{
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			SqlCommand cmd = new SqlCommand(CommandText, conn);
			AddParameter(ref cmd, Params);
			try
			{
				return cmd.ExecuteScalar();
			}
			catch (Exception ex)
			{
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
				throw new Exception(ex.Message);
			}
			finally
			{
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
			}
		}
	}
	public static DataTable ExecuteStoredProcedureWithDataTable(string StoredProcedureName)
	{
		DataTable tableRet = new DataTable();
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			using (SqlCommand cmd = new SqlCommand(StoredProcedureName, conn))
			{
				// The adapter is created with empty select text, and its SelectCommand is then
				// replaced by cmd.
				SqlDataAdapter da = new SqlDataAdapter("", conn);
				cmd.CommandType = CommandType.StoredProcedure;
				da.SelectCommand = cmd;

				try
				{
					da.Fill(tableRet);
				}
				catch (Exception ex)
				{
					if (conn.State != ConnectionState.Closed)
					{
						conn.Close();
					}
					throw new Exception(ex.Message);
				}
				finally
				{
					if (conn.State != ConnectionState.Closed)
					{
						conn.Close();
					}
				}
			}
			return tableRet;
		}

	}
	/// <summary>
	/// Fills the DataSet with every result set before committing. Output values are copied only
	/// after Fill has consumed the results.
	/// </summary>
	public static DataSet ExecuteStoredProcedureWithQuery(string StoredProcedureName, ref OutputParameter Outputs, params Parameter[] Params)
	{
		DataSet dsRet = new DataSet();
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			using (SqlDataAdapter da = new SqlDataAdapter("", conn))
			{
				SqlCommand cmd = new SqlCommand(StoredProcedureName, conn);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Clear();
				AddParameter(ref cmd, Params);
				SqlTransaction tran = conn.BeginTransaction();
				cmd.Transaction = tran;
				da.SelectCommand = cmd;
				try
				{
					da.Fill(dsRet);
					tran.Commit();
				}
				catch (Exception ex)
				{
					tran.Rollback();
					throw new Exception(ex.Message);
				}
				finally
				{
					da.Dispose();
				}
				// Outputs is appended to, not cleared. A reused OutputParameter must be cleared
				// first, or earlier names will match first.
				AddReturnParameter(cmd, ref Outputs);
			}
		}
		return dsRet;
	}

	public static int ExecuteStoredProcedureNonQuery(string StoredProcedureName, ref OutputParameter Outputs, params Parameter[] Params)
	{
		int iRet;
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}

			SqlCommand cmd = new SqlCommand(StoredProcedureName, conn);
			cmd.CommandType = CommandType.StoredProcedure;
			AddParameter(ref cmd, Params);
			SqlTransaction tran = conn.BeginTransaction();
			cmd.Transaction = tran;
			iRet = -1;
			try
			{
				// iRet receives whatever row count ExecuteNonQuery reports for the procedure.
				iRet = cmd.ExecuteNonQuery();
				tran.Commit();
			}
			catch (Exception ex)
			{
				tran.Rollback();
				throw new Exception(ex.Message);
			}
			finally
			{
				cmd.Dispose();
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
			}
			AddReturnParameter(cmd, ref Outputs);
		}
		return iRet;
	}

	/// <summary>
	/// Returns the first column of the first row as an int, or -1 when that value is null or
	/// DBNull.
	/// </summary>
	public static int ExecuteStoredProcedureWithRecord(string StoredProcedureName, ref OutputParameter Outputs, params Parameter[] Params)
	{
		int iRet;
		using (SqlConnection conn = getSqlConnection())
		{
			if (conn.State != ConnectionState.Open)
			{
				conn.Open();
			}
			SqlCommand cmd = new SqlCommand(StoredProcedureName, conn);
			cmd.CommandType = CommandType.StoredProcedure;
			AddParameter(ref cmd, Params);
			SqlTransaction tran = conn.BeginTransaction();
			cmd.Transaction = tran;
			iRet = -1;
			try
			{
				object o = cmd.ExecuteScalar();
				if (Object.Equals(o, null) || Object.Equals(o, DBNull.Value))
				{
					iRet = -1;
				}
				else
				{
					// A value that is not an integer throws here, inside the try, so the
					// transaction is rolled back.
					iRet = int.Parse(o.ToString());
				}
				tran.Commit();
			}
			catch (Exception ex)
			{
				tran.Rollback();
				throw new Exception(ex.Message);
			}
			finally
			{
				cmd.Dispose();
				if (conn.State != ConnectionState.Closed)
				{
					conn.Close();
				}
			}
			AddReturnParameter(cmd, ref Outputs);
		}
		return iRet;
	}

	private static void AddParameter(ref SqlCommand Cmd, params Parameter[] Params)
	{
		if (Params != null && Cmd != null)
		{
			for (int i = 0; i < Params.Length; i++)
			{
				if (Params[i] != null)
				{
					SqlParameter SqlParam = new SqlParameter();
					SqlParam.ParameterName = (Params[i].Name.StartsWith("@")) ? Params[i].Name : "@" + Params[i].Name;
					SqlParam.SqlDbType = DbType2SqlDbType(Params[i].Type);
					// A Size of zero or less leaves SqlParameter's own size in place.
					if (Params[i].Size > 0)
					{
						SqlParam.Size = Params[i].Size;
					}
					SqlParam.Direction = Params[i].Direction;
					// Values are set only for Input and InputOutput parameters that are not null.
					// Output parameters start with no value.
					if ((Params[i].Direction == ParameterDirection.InputOutput || Params[i].Direction == ParameterDirection.Input) && (Params[i].Value != null))
					{
						SqlParam.Value = Params[i].Value;
					}
					Cmd.Parameters.Add(SqlParam);
				}
			}
		}
	}
	/// <summary>
	/// Copies the value of every InputOutput, Output or ReturnValue parameter into Outputs, in
	/// command order. A ReturnValue entry appears only if the caller passed a Parameter with that
	/// direction.
	/// </summary>
	private static void AddReturnParameter(SqlCommand Cmd, ref OutputParameter Outputs)
	{
		if ((Cmd != null) && (Cmd.Parameters.Count > 0))
		{
			for (int i = 0; i < Cmd.Parameters.Count; i++)
			{
				SqlParameter p = Cmd.Parameters[i];
				if ((p.Direction == ParameterDirection.InputOutput) || (p.Direction == ParameterDirection.Output) || (p.Direction == ParameterDirection.ReturnValue))
				{
					Outputs.Add(p.ParameterName, p.Value);
				}
			}
		}
	}
	private static SqlDbType DbType2SqlDbType(DbType dbType)
	{
		switch (dbType)
		{
			case DbType.Boolean:
				return SqlDbType.Bit;
			case DbType.Byte:
				return SqlDbType.TinyInt;
			case DbType.Int16:
				return SqlDbType.SmallInt;
			case DbType.Int32:
				return SqlDbType.Int;
			case DbType.Int64:
				return SqlDbType.BigInt;
			case DbType.Single:
				return SqlDbType.Real;
			case DbType.Double:
				return SqlDbType.Float;
			case DbType.Decimal:
				return SqlDbType.Decimal;
			case DbType.DateTime:
				return SqlDbType.DateTime;
			case DbType.Binary:
				return SqlDbType.Image;
			case DbType.String:
				return SqlDbType.NVarChar;
			case DbType.Guid:
				return SqlDbType.UniqueIdentifier;
			// Any DbType not listed above, such as AnsiString or Date, is sent as NText.
			default:
				return SqlDbType.NText;
		}
	}
	#region install Parameter and OutputParameter
	/// <summary>
	/// Two parallel lists: the name at index i belongs to the value at index i.
	/// </summary>
	public class OutputParameter
	{
		public ArrayList ParametersName = new ArrayList();
		public ArrayList ParametersValue = new ArrayList();
		public void Add(string Name, object Value)
		{
			// One leading "@" is removed, so "@Total" is stored as "Total".
			ParametersName.Add(((Name.StartsWith("@")) ? Name.Substring(1, Name.Length - 1) : Name));
			ParametersValue.Add(Value);
		}
		public void Clear()
		{
			ParametersName.Clear();
			ParametersValue.Clear();
		}

		public int Count
		{
			get
			{
				if (ParametersName == null)
				{
					return 0;
				}
				else return ParametersName.Count;
			}
		}

		/// <summary>
		/// Searches in order and returns the first exact, case-sensitive match on the name without
		/// "@". A missing name returns null, the same as a stored null value.
		/// </summary>
		public object this[string Name]
		{
			get
			{
				if (ParametersValue != null)
				{
					for (int i = 0; i < ParametersName.Count; i++)
					{
						if (ParametersName[i].ToString() == Name)
						{
							return ParametersValue[i];
						}
					}
				}
				return null;
			}
		}
		/// <summary>
		/// Returns null when the list is empty. An index outside the range throws from ArrayList.
		/// </summary>
		public object this[int Index]
		{
			get
			{
				if (ParametersValue == null)
				{
					return null;
				}
				if (ParametersValue.Count == 0)
				{
					return null;
				}
				return ParametersValue[Index];
			}
		}
	}

	/// <summary>
	/// Plain holder read by AddParameter: Type goes through DbType2SqlDbType, and Direction decides
	/// whether Value is sent and whether the result is copied back.
	/// </summary>
	public class Parameter
	{
		public string Name;
		public DbType Type;
		public int Size;
		public ParameterDirection Direction;
		public object Value;
		public Parameter(string name, DbType type, int size, ParameterDirection direction, object value)
		{
			Name = name;
			Type = type;
			Size = size;
			Direction = direction;
			Value = value;
		}
	}

	#endregion
}
