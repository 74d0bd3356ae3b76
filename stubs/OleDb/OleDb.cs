// Stand-in for System.Data.OleDb with the Microsoft.Jet.OLEDB.4.0 provider, which exist only on
// Windows. It holds just the members that Library.Rate calls and reads an Excel 8.0 (.xls)
// workbook through ExcelDataReader: each sheet is a table named as Jet names it (Sheet1$), its
// first row the column names and the rows below it the data.
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Data.Common;
using ExcelDataReader;

namespace System.Data.OleDb
{
	public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
	{
		public string Provider
		{
			get { return (string) this["Provider"]; }
			set { this["Provider"] = value; }
		}

		public string DataSource
		{
			get { return (string) this["Data Source"]; }
			set { this["Data Source"] = value; }
		}
	}

	public static class OleDbSchemaGuid
	{
		public static readonly Guid Tables = Guid.NewGuid();
	}

	public class OleDbConnection
	{
		private string file;
		/// <summary>
		/// Sheet names in workbook order, and for each name an ArrayList of its rows as object[].
		/// </summary>
		private ArrayList names;
		private Hashtable sheets;

		static OleDbConnection()
		{
			// ExcelDataReader needs the Windows code pages of .xls text.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public OleDbConnection(string connectionString)
		{
			OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			file = builder.DataSource;
		}

		/// <summary>
		/// The whole workbook is read here and the file closed again, so other connections can
		/// open it too.
		/// </summary>
		public void Open()
		{
			names  = new ArrayList();
			sheets = new Hashtable();

			using (FileStream fs = File.Open(file,FileMode.Open,FileAccess.Read,FileShare.Read))
			using (IExcelDataReader r = ExcelReaderFactory.CreateBinaryReader(fs))
			{
				do
				{
					ArrayList rows = new ArrayList();
					while (r.Read())
					{
						object[] row = new object[r.FieldCount];
						for (int i = 0; i < row.Length; i++) row[i] = r.GetValue(i);
						rows.Add(row);
					}
					names.Add(r.Name + "$");
					sheets[r.Name + "$"] = rows;
				}
				while (r.NextResult());
			}
		}

		public void Close()
		{
			names  = null;
			sheets = null;
		}

		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			DataTable table = new DataTable();
			table.Columns.Add("TABLE_CATALOG");
			table.Columns.Add("TABLE_SCHEMA");
			table.Columns.Add("TABLE_NAME");
			table.Columns.Add("TABLE_TYPE");
			foreach (string name in names) table.Rows.Add(null,null,name,"TABLE");
			return table;
		}

		/// <summary>
		/// The rows of a sheet, the header row first.
		/// </summary>
		internal ArrayList Rows(string sheet)
		{
			ArrayList rows = (ArrayList) sheets[sheet];
			if (rows == null)
			{
				throw new Exception("System.Data.OleDb - Sheet \"" + sheet + "\" not found");
			}
			return rows;
		}
	}

	public class OleDbCommand
	{
		internal string sheet;
		internal OleDbConnection con;

		/// <summary>
		/// The sheet is the name between the backticks of "SELECT * FROM `Sheet1$`".
		/// </summary>
		public OleDbCommand(string query, OleDbConnection con)
		{
			string[] part = query.Split('`');
			if (part.Length != 3)
			{
				throw new Exception("System.Data.OleDb - Query \"" + query + "\" not supported");
			}
			sheet    = part[1];
			this.con = con;
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(con.Rows(sheet));
		}
	}

	public class OleDbDataAdapter
	{
		private OleDbCommand com;

		public OleDbDataAdapter(OleDbCommand com)
		{
			this.com = com;
		}

		/// <summary>
		/// A column for each cell of the first row, named by its text; an empty cell is named F
		/// and its 1-based column number.
		/// </summary>
		public void FillSchema(DataTable table, SchemaType type)
		{
			ArrayList rows = com.con.Rows(com.sheet);
			if (rows.Count == 0) return;

			object[] head = (object[]) rows[0];
			for (int i = 0; i < head.Length; i++)
			{
				string name = Convert.ToString(head[i],CultureInfo.InvariantCulture);
				if (name.Length == 0) name = "F" + (i + 1).ToString();
				table.Columns.Add(name);
			}
		}
	}

	/// <summary>
	/// Reads the rows below the header: an empty cell gives DBNull, a number a double and text a
	/// string.
	/// </summary>
	public class OleDbDataReader
	{
		private ArrayList rows;
		private int row;

		public OleDbDataReader(ArrayList rows)
		{
			this.rows = rows;
			row = 0;
		}

		public bool Read()
		{
			row++;
			return row < rows.Count;
		}

		public object this[int i]
		{
			get
			{
				// Every row of a sheet holds as many cells as its header.
				object[] cells = (object[]) rows[row];
				return cells[i] ?? DBNull.Value;
			}
		}

		public void Close()
		{
			rows = null;
		}
	}
}
