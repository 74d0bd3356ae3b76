using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace Library
{
	/// <summary>
	/// Called once for each tag that MyXML.Parse meets, in order.
	/// </summary>
	public delegate void EventMyXMLItem(object user, object item);

	public class MyXMLAtt
	{
		public string name;
		public string type;
		public string data;

		public MyXMLAtt(string name, string type, string data)
		{
			this.name = name;
			this.type = type;
			this.data = data;
		}

		public int GetInt32()
		{
			return MyConvert.ToInt32(data);
		}
	}

	/// <summary>
	/// A tag's attributes, found by name without regard to case.
	/// </summary>
	public class MyXMLAttList
	{
		private ArrayList list = new ArrayList();

		public void Add(MyXMLAtt a)
		{
			list.Add(a);
		}

		public MyXMLAtt Find(string name)
		{
			for (int n = list.Count, i = 0; i < n; i++)
			{
				MyXMLAtt a = (MyXMLAtt) list[i];
				if (String.Compare(a.name,name,true) == 0) return a;
			}
			return null;
		}

		/// <summary>
		/// Where the tag has no such attribute, a new one with def as its data.
		/// </summary>
		public MyXMLAtt Get(string name, string type, string def)
		{
			MyXMLAtt a = Find(name);
			if (a == null) a = new MyXMLAtt(name,type,def);
			return a;
		}
	}

	/// <summary>
	/// &lt;a ...&gt;
	/// </summary>
	public class MyXMLTagStart
	{
		public string		name;
		public MyXMLAttList	list;

		public MyXMLTagStart(string name, MyXMLAttList list)
		{
			this.name = name;
			this.list = list;
		}
	}

	/// <summary>
	/// &lt;a .../&gt;
	/// </summary>
	public class MyXMLTagEmpty
	{
		public string		name;
		public MyXMLAttList	list;

		public MyXMLTagEmpty(string name, MyXMLAttList list)
		{
			this.name = name;
			this.list = list;
		}
	}

	/// <summary>
	/// &lt;/a&gt;
	/// </summary>
	public class MyXMLTagStop
	{
		public string name;

		public MyXMLTagStop(string name)
		{
			this.name = name;
		}
	}

	/// <summary>
	/// Reads markup and hands each tag on. Declarations, comments and the text between tags are
	/// passed over; text that is not well formed throws.
	/// </summary>
	public class MyXML
	{
		private string text = string.Empty;

		public void FileText(string text)
		{
			this.text = text;
		}

		public void Parse(EventMyXMLItem handler, object user)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;

			// A file's byte-order mark comes through decoding as a character of its own.
			XmlReader r = XmlReader.Create(new StringReader(text.TrimStart('\uFEFF')),settings);
			try
			{
				while (r.Read())
				{
					if (r.NodeType == XmlNodeType.Element)
					{
						string name = r.Name;
						bool empty  = r.IsEmptyElement;
						MyXMLAttList list = new MyXMLAttList();
						while (r.MoveToNextAttribute())
						{
							list.Add(new MyXMLAtt(r.Name,string.Empty,r.Value));
						}

						if (empty) handler(user,new MyXMLTagEmpty(name,list));
						else handler(user,new MyXMLTagStart(name,list));
					}
					else if (r.NodeType == XmlNodeType.EndElement)
					{
						handler(user,new MyXMLTagStop(r.Name));
					}
				}
			}
			finally
			{
				r.Close();
			}
		}
	}
}
