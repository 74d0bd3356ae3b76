using System;
using System.Collections;

namespace Library
{
	/// <summary>
	/// The values of one index by column ID, matched without regard to case. An ID not held gives
	/// null.
	/// </summary>
	public class Packet
	{
		private Hashtable hash = new Hashtable();

		public object this[string ID]
		{
			get { return hash[ID.ToUpper()]; }
			set { hash[ID.ToUpper()] = value; }
		}
	}
}
