using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Obvetec.Lib
{
	public static class Database
	{
		private static string ConnectionString
		{
			get { return ConfigurationManager.ConnectionStrings["CARE3"].ConnectionString; }
		}

		public static DataTable GetDataTable(string sql)
		{
			using (SqlDataAdapter adapter = new SqlDataAdapter(sql, ConnectionString))
			{
				DataTable table = new DataTable();
				adapter.Fill(table);
				return table;
			}
		}

		public static DataRow GetDataRow(string sql)
		{
			DataTable table = GetDataTable(sql);
			return table.Rows.Count > 0 ? table.Rows[0] : null;
		}

		public static int Execute(string sql, params SqlParameter[] parameters)
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				command.Parameters.AddRange(parameters);
				connection.Open();
				return command.ExecuteNonQuery();
			}
		}
	}
}
