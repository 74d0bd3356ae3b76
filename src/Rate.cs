/*
 * Keeps named columns of values, each addressed by an integer index within a fixed range or an
 * open-ended one. The columns can be filled from an Excel workbook, from markup text or from
 * another Rate. Every column sits in the columns list and is found through a hash from its
 * upper-cased ID to its list position, so any add, replace or drop must keep both in step.
 * Workbook loading reads sheet names from the schema, then reads each sheet whose headers define a
 * column. Markup loading feeds parser events to MarkupItem with a per-call MarkupState, and
 * MarkupOut writes column tags in the shape MarkupItem reads.
 */
using System;
using System.Data;
using System.Text;
using System.Data.OleDb;
using System.IO;
using System.Collections;

namespace Library
{
	public class Rate
	{
		/// <summary>
		/// Holds one column's values: data[j] is the value at index i_min + j, and an i_max of -1
		/// means there is no upper bound. Stored data can be shorter than the range, and indices
		/// past its end read as null.
		/// </summary>
		protected class RateColumn
		{
			public string		ID;
			public int			i_min;
			public int			i_max;
			public ArrayList	data;

			public RateColumn(string ID, int i_min, int i_max)
			{
				this.ID    = ID;
				this.i_min = i_min;
				this.i_max = i_max;
				data = new ArrayList();
			}

			/// <summary>
			/// The new list holds the same element references as c, but it can grow or change apart
			/// from c's list.
			/// </summary>
			public RateColumn(RateColumn c)
			{
				this.ID    = c.ID;
				this.i_min = c.i_min;
				this.i_max = c.i_max;

				data = new ArrayList();
				for (int n = c.data.Count, i = 0; i < n; i++)
					data.Add(c.data[i]);
			}

			/// <summary>
			/// Throws when i is below i_min or, for a bounded column, above i_max; an index in
			/// range but past the stored values returns null instead of throwing.
			/// </summary>
			public object Get(int i)
			{
				object x = null;
				bool b = false;

				if (i_max == -1)
				{
					if (i < i_min)	b = true;
				}
				else
				{
					if (i < i_min || i > i_max)	b = true;
				}

				if (b)
				{
					throw new Exception("Library.RateColumn - Index \"" + i.ToString() + "\" out of range for ID " + ID);
				}

				int j = i - i_min;
				if (j < data.Count) x = data[j];
				return x;
			}

			/// <summary>
			/// Overwrites a stored slot, even with null; past the end, a null is dropped and any
			/// other value is appended after padding with nulls.
			/// </summary>
			public void Set(int i, object d)
			{
				bool b = false;

				if (i_max == -1)
				{
					if (i < i_min)	b = true;
				}
				else
				{
					if (i < i_min || i > i_max)	b = true;
				}

				if (b)
				{
					throw new Exception("Library.RateColumn - Index \"" + i.ToString() + "\" out of range for ID " + ID);
				}

				int j = i - i_min;
				if (j < data.Count)
				{
					data[j] = d;
					return;
				}
				// For example, with i_min 5 and nothing stored, Set(8, x) gives j = 3, adds three
				// nulls and stores x at data[3].
				if (d == null) return;
				while (data.Count < j) data.Add(null);
				data.Add(d);
			}

			public object this[int i]
			{
				get { return Get(i); }
				set { Set(i,value); }
			}
		}

		/// <summary>
		/// Ties a sheet column position (index) and the first data row to read (offset, counted
		/// from 1) to the column it fills during workbook loading.
		/// </summary>
		protected class RateFolder
		{
			public int index;
			public int offset;
			public RateColumn c;

			public RateFolder(int index, int offset, RateColumn c)
			{
				this.index  = index;
				this.offset = offset;
				this.c      = c;
			}
		}

		/// <summary>
		/// Parsing state passed to each MarkupItem call: the root tag name, whether the parser is
		/// inside that root, and the column currently open, if any.
		/// </summary>
		protected class MarkupState
		{
			public string		root;
			public bool			open;
			public RateColumn	c;

			public MarkupState(string r)
			{
				root = r;
				open = false;
				c    = null;
			}
		}

		private ArrayList columns;
		/// <summary>
		/// Maps an upper-cased ID to its position in columns, which makes ID lookups
		/// case-insensitive; each add stores columns.Count before the Add so the position matches.
		/// </summary>
		private Hashtable hash;

		/* ---------- PUBLIC INTERFACE ---------- */

		public Rate()
		{
			columns = new ArrayList();
			hash    = new Hashtable();
		}

		public int Count
		{
			get { return columns.Count; }
		}

		public void Reset()
		{
			columns.Clear();
			hash.Clear();
		}

		/// <summary>
		/// A column whose ID already exists here, matched without regard to case, is replaced in
		/// place; others are appended. The copies have their own value lists, so later Set calls on
		/// either object leave the other alone.
		/// </summary>
		public void Import(Rate r)
		{
			if (columns.Count == 0)
			{
				for (int n = r.columns.Count, i = 0; i < n; i++)
				{
					RateColumn c = new RateColumn((RateColumn) r.columns[i]);
					hash.Add(c.ID.ToUpper(),columns.Count);
					columns.Add(c);
				}
			}
			else
			{
				for (int n = r.columns.Count,i = 0; i < n; i++)
				{
					RateColumn c = new RateColumn((RateColumn) r.columns[i]);
					int k        = FindColumn(c.ID);
					if (k == -1)
					{
						hash.Add(c.ID.ToUpper(),columns.Count);
						columns.Add(c);
					}
					else
					{
						columns[k] = c;
					}
				}
			}
		}

		/// <summary>
		/// Columns read from the workbook are merged into existing ones by ID.
		/// </summary>
		public void LoadWorkbook(string fname)
		{
			if (File.Exists(fname)) DoWorkbook(fname);
			else
			{
				throw new Exception("Library.Rate - File \"" + fname + "\" not found");
			}
		}

		public void LoadMarkup(string fname, string root)
		{
			if (File.Exists(fname))
			{
				FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
				// Reads the whole file as bytes and decodes them as UTF-8 before parsing.
				int n         = (int) fs.Length;
				byte[] a      = new byte[n];
				fs.Read(a,0,n);
				fs.Close();

				UTF8Encoding enc = new UTF8Encoding();
				string t         = enc.GetString(a,0,n);
				MarkupIn(t,root);
			}
			else
			{
				throw new Exception("Library.Rate - File \"" + fname + "\" not found");
			}
		}

		/// <summary>
		/// Joins each column's fragment in list order with no root tag around them, so a root tag
		/// must be added for LoadMarkup or MarkupIn to read the text back.
		/// </summary>
		public string MarkupOut()
		{
			string text = string.Empty;

			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];
				text += MarkupOut(c.ID);
			}

			return text;
		}

		public string MarkupOut(string ID)
		{
			string text = string.Empty;
			string id   = ID.Trim();

			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}

			int i = FindColumn(id);
			if (i == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + id + "\" not found");
			}
			RateColumn c = (RateColumn) columns[i];

			text += "\t<" + c.ID + " Min=\"" + MyConvert.ToString(c.i_min) + "\" Max=\"" + MyConvert.ToString(c.i_max) + "\">\r\n";
			// Walks only stored values and skips nulls; for i_min 5 and stored values {null, 2.5},
			// the single index tag written is _6.
			for (int n = c.data.Count, j = 0; j < n; j++)
			{
				int k = c.i_min + j;
				object o = c.Get(k);
				if (o != null)
				{
					// Escaping keeps quotes, ampersands and angle brackets in a value from
					// breaking the Data attribute.
					String data = System.Security.SecurityElement.Escape(MyConvert.ToString(o));
					text += "\t\t<_" + k.ToString() + " Data=\"" + data + "\"/>\r\n"; 
				}
			}
			text += "\t</" + c.ID + ">\r\n";

			return text;
		}

		/// <summary>
		/// A fresh MarkupState per call means each text needs its own root start tag; columns read
		/// are merged into existing ones by ID.
		/// </summary>
		public void MarkupIn(string text, string root)
		{
			MyXML xml = new MyXML();
			xml.FileText(text);
			xml.Parse(new EventMyXMLItem(MarkupItem), new MarkupState(root));
		}

		public bool Exists(string ID)
		{
			bool b = true;
			string id = ID.Trim();

			if (id.Length == 0)
			{
				b = false;
			}
			else if (FindColumn(id) == - 1)
			{
				b = false;
			}

			return b;
		}

		/// <summary>
		/// The ID is stored trimmed, and a duplicate is detected without regard to case.
		/// </summary>
		public void MakeColumn(string ID, int IndexMin, int IndexMax)
		{
			string id = ID.Trim();

			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}
			else if (IndexMin < 0 || (IndexMax < IndexMin && IndexMax != -1))
			{
				throw new Exception("Library.Rate - Invalid Index Range");
			}

			if (FindColumn(id) == -1)
			{
				RateColumn c = new RateColumn(id,IndexMin,IndexMax);
				hash.Add(c.ID.ToUpper(),columns.Count);
				columns.Add(c);
			}
			else
			{
				throw new Exception("Library.Rate - ID \"" + id + "\" already exists");
			}
		}

		public void DropColumn(string ID)
		{
			string id = ID.Trim();
			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}

			int x = FindColumn(id); 
			if (x == -1)
			{
				throw new Exception("Library.Rate - ID \"" + id + "\" not found");
			}

			columns.RemoveAt(x);

			// Removing a column shifts every later list position down by one, so the hash is
			// rebuilt to keep its positions valid.
			hash.Clear();
			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];
				hash.Add(c.ID.ToUpper(),i);
			}
		}

		public string[] ListID()
		{
			string[] l    = new string[0];
			string buffer = string.Empty;

			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];
				if (buffer.Length > 0) buffer += '\t';
				buffer += c.ID;
			}

			if (buffer.Length > 0)
			{
				l = buffer.Split('\t');
			}

			return l;
		}

		/// <summary>
		/// Each entry reads ID(min,max), for example Tax(10,-1) for an open-ended column starting
		/// at 10.
		/// </summary>
		public string[] ListColumn()
		{
			string[] l    = new string[0];
			string buffer = string.Empty;

			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];
				if (buffer.Length > 0) buffer += '\t';
				buffer += c.ID + "(" + c.i_min.ToString() + "," + c.i_max.ToString() + ")";
			}

			if (buffer.Length > 0)
			{
				l = buffer.Split('\t');
			}

			return l;
		}

		/// <summary>
		/// Does not trim ID; a missing key comes back from the Hashtable as null and is turned into
		/// -1.
		/// </summary>
		private int FindColumn(string ID)
		{
			object x = hash[ID.ToUpper()];
			if (x == null) x = -1;
			return (int) x;
		}

		/// <summary>
		/// Returns the lowest index in the named column whose value Equals d, or DefIndex if either
		/// is not found; d must not be null when the column exists, since d.Equals is called.
		/// </summary>
		public int FindIndex(string ID, object d, int DefIndex)
		{
			int index = DefIndex;

			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];

				if (String.Compare(ID,c.ID,true) == 0)
				{
					// An open-ended column is searched over what is stored.
					int end = c.i_max;
					// For i_min 5 with three stored values, end is 7.
					if (end == -1) end = c.i_min + c.data.Count - 1;
					for (int m = c.i_min; m <= end; m++)
					{
						if (d.Equals(c.Get(m)))
						{
							index = m;
							break;
						}
					}
					break;
				}
			}

			return index;
		}

		/// <summary>
		/// Collects the names of schema rows whose TABLE_TYPE is TABLE, then hands them to
		/// GetColumns, which opens its own second connection; this one is closed even if reading
		/// fails.
		/// </summary>
		private void DoWorkbook(string file)
		{
			int n;

			OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
			builder.Provider = "Microsoft.Jet.OLEDB.4.0";
			builder.DataSource = file;
			builder["Extended Properties"] = "Excel 8.0";
			string connectionString = builder.ConnectionString;
			OleDbConnection con = new OleDbConnection(connectionString);
			con.Open();
			try
			{
				DataTable table = con.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[4] {null, null, null, "TABLE"});
				ArrayList sheet = new ArrayList();

				int typeColumn = 0;
				int nameColumn = 0;
				// Schema column positions are looked up by name; a name not found leaves its
				// position at 0.
				for (n = 0; n < table.Columns.Count; n++)
				{
					switch (table.Columns[n].ColumnName)
					{
						case "TABLE_TYPE" : typeColumn = n; break;
						case "TABLE_NAME" : nameColumn = n; break;
					}
				}

				for (n = 0; n < table.Rows.Count; n++)
				{
					if (table.Rows[n].ItemArray[typeColumn].ToString() == "TABLE")
					{
						sheet.Add(table.Rows[n].ItemArray[nameColumn].ToString());
					}
				}

				GetColumns(connectionString,sheet);
			}
			finally
			{
				con.Close();
			}
		}

		/// <summary>
		/// For each sheet, reads the schema alone first to find headers of the form
		/// {id,skip,beg,end}, and reads rows only when at least one header was used.
		/// </summary>
		private void GetColumns(string connectionString, ArrayList list)
		{
			int n;
			int i; 
			OleDbConnection con = new OleDbConnection(connectionString);
			con.Open();
			try
			{
				for (int m = list.Count, i0 = 0; i0 < m; i0++)
				{
					ArrayList map = new ArrayList();

					string query = "SELECT * FROM `" + list[i0] + "`";
					OleDbCommand com = new OleDbCommand(query,con);
					OleDbDataAdapter da = new OleDbDataAdapter(com);
					DataTable table = new DataTable((string) list[i0]);
					da.FillSchema(table,SchemaType.Source);

					for (n = table.Columns.Count, i = 0; i < n; i++)
					{
						string header = table.Columns[i].ColumnName;
						int    last   = header.Length;
						if (last > 0)
						{
							last--;
							if (header[0] == '{' && header[last] == '}')
							{
								// For header {Tax,3,10,12}, inner is Tax,3,10,12, which splits
								// into four fields.
								string inner    = header.Substring(1,last - 1);
								string[] fields = inner.Split(',');

								if (fields.Length == 4)
								{
									string id = fields[0].Trim();
									if (id.Length > 0)
									{
										try
										{
											int skip = MyConvert.ToInt32(fields[1].Trim());
											int beg  = MyConvert.ToInt32(fields[2].Trim());
											int end  = MyConvert.ToInt32(fields[3].Trim());

											// A header is used only if skip is at least 1, beg is
											// at least 0 and end is -1 or not below beg; a parse
											// failure in any field is swallowed and that header is
											// skipped.
											if (skip >= 1 && beg >= 0)
											{
												if (end >= beg || end == -1)
												{
													RateColumn c = new RateColumn(id,beg,end);

													// A loaded column replaces any existing one of the
													// same ID with an empty column, so earlier values
													// for that ID are lost.
													int k = FindColumn(id);
													if (k == -1)
													{
														hash.Add(c.ID.ToUpper(),columns.Count);
														columns.Add(c);
													}
													else
													{
														columns[k] = c;
													}

													map.Add(new RateFolder(i,skip,c));
												}
											}
										}
										catch (Exception)
										{
										}
									}
								}
							}
						}
					}

					int l = map.Count;
					if (l > 0)
					{
						OleDbDataReader dr = com.ExecuteReader();
						try
						{
							int row = 0;
							while (dr.Read())
							{
								row++;

								for (i = 0; i < l; i++)
								{
									RateFolder d = (RateFolder) map[i];
									if (row >= d.offset)
									{
										// Rows count from 1; with skip 3, beg 10 and end 12, rows
										// 1 and 2 are ignored, row 3 fills index 10, row 5 fills
										// index 12 and later rows are ignored.
										int ind = d.c.i_min + (row - d.offset);
										if (ind <= d.c.i_max || d.c.i_max == -1)
										{
											object o = dr[d.index];
											if (o is System.DBNull)
											{
												o = null;
											}
											else if (o is short 
												  || o is int
												  || o is long
												  || o is float
												  || o is double
												  || o is decimal)
											{
												// Database nulls and numeric zeros become null,
												// which Set drops past the stored end, so such cells
												// read back as null.
												if (Convert.ToDouble(o) == 0)
												{
													o = null;
												}
											}
											d.c.Set(ind,o);
										}
									}
								}
							}
						}
						finally
						{
							dr.Close();
						}
					}
				}
			}
			finally
			{
				con.Close();
			}
			return;
		}

		/// <summary>
		/// Outside the root, only the root start tag counts. Inside, a start tag opens a column, an
		/// underscore empty tag sets one index, and a stop tag closes the column or, when none is
		/// open and it names the root, the root.
		/// </summary>
		private void MarkupItem(object user, object item)
		{
			MarkupState state = (MarkupState) user;

			if (state.open)
			{
				if (item is MyXMLTagStart)
				{
					// START TAG <Column Min="A" Max="B">

					if (state.c == null)
					{
						MyXMLTagStart tag = (MyXMLTagStart) item;

						string ID = tag.name;
						int min   = tag.list.Get("Min",string.Empty,string.Empty).GetInt32();
						int max   = tag.list.Get("Max",string.Empty,string.Empty).GetInt32();

						if (min >= 0)
						{
							// A negative Min, or a Max below Min other than -1, leaves no column
							// open, so the index tags that follow throw as outside a column.
							if (max < min && max != -1) return;

							RateColumn c = new RateColumn(ID,min,max);

							int k = FindColumn(ID);
							if (k == -1)
							{
								hash.Add(c.ID.ToUpper(),columns.Count);
								columns.Add(c);
							}
							else
							{
								// The existing column is replaced by the new empty one at the same
								// list position.
								columns[k] = c;
							}

							state.c = c;
							return;
						}
					}
					else
					{
						// Columns cannot nest, so a start tag while one is open is an error.
						throw new Exception("Library.Rate - Markup error {Column must be in the root}");
					}
				}
				else if (item is MyXMLTagEmpty)
				{
					MyXMLTagEmpty tag = (MyXMLTagEmpty) item;

					// EMPTY TAG <_### Data=X/>

					if (tag.name[0] == '_')
					{
						if (state.c == null)
						{
							throw new Exception("Library.Rate - Markup error {Rate index \"" + tag.name + "\" must be in a column}");
						}

						int i = 0;
						try
						{
							// The text after the underscore must be an integer in invariant
							// culture, so the tag _12 sets index 12, and Set throws if 12 is
							// outside the column's range.
							i = Convert.ToInt32(tag.name.Substring(1),System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						}
						catch (Exception)
						{
							throw new Exception("Library.Rate - Markup error {Rate index \"" + tag.name + "\" is invalid}");
						}

						// Without a Data attribute the value is null, which clears a stored slot
						// and does nothing past the stored end.
						object data = null;
						MyXMLAtt att = tag.list.Find("Data");
						if (att != null)
						{
							data = AutoType.Data(att.data,att.type);
						}

						state.c.Set(i,data);
						return;
					}
				}
				else if (item is MyXMLTagStop)
				{
					// STOP TAG </Column>
					// STOP TAG </Rate>

					if (state.c == null && String.Compare(((MyXMLTagStop) item).name,state.root,true) == 0)
					{
						// Later tags are ignored until another root start tag reopens it.
						state.open = false;
					}
					else
					{
						// Any other stop tag closes the open column whatever its name, and it has
						// no effect when none is open.
						state.c = null;
					}

					return;
				}
			}
			else
			{
				if (item is MyXMLTagStart)
				{
					// START TAG <Rate>

					MyXMLTagStart tag = (MyXMLTagStart) item;
					// Everything before the root start tag is ignored, and the root name matches
					// without regard to case.
					if (String.Compare(tag.name,state.root,true) == 0)
					{
						state.open = true;
						return;
					}
				}
			}
		}

		public int DataCount(string ID)
		{
			int n = 0;

			string id = ID.Trim();
			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}

			int j = FindColumn(id);
			if (j == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + ID + "\" not found");
			}
			RateColumn c = (RateColumn) columns[j];

			// A bounded column gives the size of its range whatever is stored (min 5, max 9 gives
			// 5); an open-ended one gives its stored slot count, nulls included.
			if (c.i_max == -1)
			{
				n = c.data.Count;
			}
			else
			{
				n = c.i_max - c.i_min + 1;
			}

			return n;
		}

		public void IndexRange(string ID, ref int IndexMin, ref int IndexMax)
		{
			string id = ID.Trim();
			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}
 
			int j = FindColumn(id);
			if (j == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + ID + "\" not found");
			}
			RateColumn c = (RateColumn) columns[j];

			IndexMin = c.i_min;
			IndexMax = c.i_max;
		}

		public bool IndexTest(string ID, int Index)
		{
			bool b = true;
			string id = ID.Trim();

			if (id.Length == 0)
			{
				throw new Exception("Library.Rate - Invalid ID");
			}

			int j = FindColumn(id);
			if (j == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + ID + "\" not found");
			}
			RateColumn c = (RateColumn) columns[j];

			// Checks only the range, not whether a value is stored.
			if (Index < c.i_min || (Index > c.i_max && c.i_max != -1))
			{
				b = false;
			}

			return b;
		}

		public object GetObject(string ID, int Index)
		{
			// ID is not trimmed here, so surrounding spaces cause a not-found exception.
			int j = FindColumn(ID);
			if (j == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + ID + "\" not found");
			}
			RateColumn c = (RateColumn) columns[j];
			return c.Get(Index);
		}

		public void SetObject(string ID, int Index, object d)
		{
			int j = FindColumn(ID);
			if (j == - 1)
			{
				throw new Exception("Library.Rate - ID \"" + ID + "\" not found");
			}
			RateColumn c = (RateColumn) columns[j];
			c.Set(Index, d);
		}

		public decimal GetRate(string ID, int Index)
		{
			// The stored object, null for an unset index, is converted by MyConvert.ToDecimal.
			return MyConvert.ToDecimal(GetObject(ID,Index));
		}

		public void SetRate(string ID, int Index, decimal r)
		{
			// The decimal is stored as given, so a zero written here is kept, unlike a zero cell
			// read from a workbook.
			SetObject(ID, Index, r);
		}

		public decimal this[string ID, int Index]
		{
			get { return GetRate(ID,Index);  }
			set { SetRate(ID,Index,value);   }
		}

		/// <summary>
		/// Takes the value at Index from each column whose range includes it, keyed by column ID;
		/// unset indices give null, and columns whose range excludes Index are left out.
		/// </summary>
		public Packet GetPacket(int Index)
		{
			Packet p = new Packet();

			for (int n = columns.Count, i = 0; i < n; i++)
			{
				RateColumn c = (RateColumn) columns[i];
				if (Index >= c.i_min && (Index <= c.i_max || c.i_max == -1))
				{
					object d = null;
					int k = Index - c.i_min;
					if (k < c.data.Count)
					{
						d = c.data[k];
					}
					p[c.ID] = d;
				}
			}

			return p;
		}
	}
}
