/*
 * xUnit tests for Rate. Each builds its own table by hand, or loads one from rates.xls, a
 * temporary markup file or a markup string, then checks lookups, errors and round trips. The
 * helper Throws checks the error message text of each failure. LoadsWorkbook and the Example test
 * need rates.xls in the working directory, read through the System.Data.OleDb classes above. The
 * temporary files are deleted again.
 */
using System;
using System.IO;
using System.Text;
using Library;
using Xunit;

public class RateTests
{
	/// <summary>
	/// Assert.Throws&lt;Exception&gt; passes only when the thrown type is exactly System.Exception,
	/// not a subclass, so every failure these tests expect must be thrown as a plain Exception.
	/// </summary>
	private static void Throws(string message, Action a)
	{
		Assert.Contains(message, Assert.Throws<Exception>(a).Message);
	}

	[Fact]
	public void BuildsTableByHand()
	{
		Rate r = new Rate();
		// The ID is matched without regard to case, so "base" and "BASE" reach this column. An
		// index inside 0..3 that was never set reads as null through GetObject and as 0 through
		// GetRate.
		r.MakeColumn("Base", 0, 3);
		r["base", 2] = 1.25m;
		r.SetObject("BASE", 3, "x");
		Assert.Equal(1.25m, r.GetRate("BASE", 2));
		Assert.Equal(0m, r.GetRate("Base", 1));
		Assert.Null(r.GetObject("Base", 1));
		Assert.Equal("x", r.GetObject("Base", 3));
		Throws("out of range", () => r.GetObject("Base", 4));
		Throws("out of range", () => r.SetRate("Base", -1, 1m));
		Throws("not found", () => r.GetRate("Other", 0));

		// A Max of -1 leaves the column open above, so index 100 can be set and 101 reads null.
		// Indices below Min 5 are still out of range.
		r.MakeColumn("Open", 5, -1);
		r.SetRate("Open", 100, 2m);
		Assert.Equal(2m, r.GetRate("Open", 100));
		Assert.Null(r.GetObject("Open", 101));
		Throws("out of range", () => r.GetObject("Open", 4));

		// IDs are trimmed before they are checked, so " " is invalid and " BASE " collides with
		// Base. A Min above Max and a negative Min are refused.
		Throws("Invalid ID", () => r.MakeColumn(" ", 0, 1));
		Throws("Invalid Index Range", () => r.MakeColumn("A", 2, 1));
		Throws("Invalid Index Range", () => r.MakeColumn("A", -1, 1));
		Throws("already exists", () => r.MakeColumn(" BASE ", 0, 1));
	}

	[Fact]
	public void DescribesTable()
	{
		Rate r = new Rate();
		Assert.Empty(r.ListID());
		r.MakeColumn("A", 0, 3);
		r.MakeColumn("Open", 5, -1);
		r.SetRate("Open", 7, 1m);
		int min = 0, max = 0;
		r.IndexRange(" A ", ref min, ref max);

		Assert.Equal(2, r.Count);
		Assert.True(r.Exists(" a "));
		Assert.False(r.Exists("B"));
		Assert.False(r.Exists(" "));
		Assert.Equal(new[] { "A", "Open" }, r.ListID());
		Assert.Equal(new[] { "A(0,3)", "Open(5,-1)" }, r.ListColumn());
		Assert.Equal(4, r.DataCount(" A "));
		// For the open column the count runs from Min to the highest index set: 7 - 5 + 1 = 3. For
		// A(0,3) it is 3 - 0 + 1 = 4.
		Assert.Equal(3, r.DataCount("Open"));
		Assert.Equal(new[] { 0, 3 }, new[] { min, max });
		Assert.True(r.IndexTest(" A ", 3));
		Assert.False(r.IndexTest("A", 4));
		// Index 70 of the open column counts as in range even though it was never set.
		Assert.True(r.IndexTest("Open", 70));
		Assert.False(r.IndexTest("Open", 4));
		Throws("Invalid ID", () => r.DataCount(" "));
		Throws("not found", () => r.IndexTest("B", 0));
	}

	[Fact]
	public void FindsFirstIndexOfValue()
	{
		Rate r = new Rate();
		r.MakeColumn("A", 0, 3);
		r.MakeColumn("Open", 5, -1);
		r.SetRate("A", 1, 2m);
		r.SetRate("A", 3, 2m);
		r.SetRate("Open", 8, 2m);

		// The lowest index holding the value wins (1, not 3). The third argument comes back when
		// the value is absent or the column does not exist.
		Assert.Equal(1, r.FindIndex("a", 2m, -1));
		Assert.Equal(8, r.FindIndex("Open", 2m, -1));
		Assert.Equal(-1, r.FindIndex("A", 3m, -1));
		Assert.Equal(-2, r.FindIndex("B", 2m, -2));
	}

	[Fact]
	public void ReadsPacketAcrossColumns()
	{
		Rate r = new Rate();
		r.MakeColumn("A", 0, 3);
		r.MakeColumn("B", 3, 4);
		r.MakeColumn("Open", 1, -1);
		r.SetRate("A", 2, 1m);
		r.SetRate("Open", 2, 3m);

		// B(3,4) does not cover index 2, so the packet holds null for it. At index 3, A is in
		// range but unset, so it also gives null.
		Packet p = r.GetPacket(2);
		Assert.Equal(1m, p["a"]);
		Assert.Equal(3m, p["OPEN"]);
		Assert.Null(p["B"]);
		Assert.Null(r.GetPacket(3)["A"]);
	}

	[Fact]
	public void DropsAndResetsColumns()
	{
		Rate r = new Rate();
		r.MakeColumn("A", 0, 1);
		r.MakeColumn("B", 0, 1);
		r.MakeColumn("C", 0, 1);
		r.SetRate("C", 1, 5m);

		// Dropping a column keeps the order of the others and their data.
		r.DropColumn(" b ");
		Assert.Equal(new[] { "A", "C" }, r.ListID());
		Assert.Equal(5m, r.GetRate("c", 1));
		Throws("not found", () => r.DropColumn("B"));
		Throws("Invalid ID", () => r.DropColumn(""));

		r.Reset();
		Assert.Equal(0, r.Count);
		Assert.False(r.Exists("A"));
	}

	[Fact]
	public void ImportsAnotherTable()
	{
		Rate a = new Rate();
		a.MakeColumn("A", 0, 1);
		a.MakeColumn("B", 0, 1);
		a.SetRate("B", 0, 1m);
		Rate b = new Rate();
		b.MakeColumn("b", 2, 3);
		b.MakeColumn("C", 0, 1);
		b.SetRate("b", 2, 7m);

		// Imported columns are appended, except that one with the same ID takes the old column's
		// place under the imported spelling "b". Setting b afterwards does not reach a, so the
		// values were copied.
		a.Import(b);
		b.SetRate("b", 3, 8m);
		Assert.Equal(new[] { "A(0,1)", "b(2,3)", "C(0,1)" }, a.ListColumn());
		Assert.Equal(7m, a.GetRate("B", 2));
		Assert.Null(a.GetObject("B", 3));

		Rate c = new Rate();
		c.Import(a);
		Assert.Equal(a.MarkupOut(), c.MarkupOut());
	}

	/// <summary>
	/// rates.xls, Sheet1: headers {Base,1,0,2}, Plain, {Bad,1,x,3}, {Extra,3,10,-1}, {Old,1,0,1};
	/// Base rows 1.5, 0, 2.5, 3.5; Extra rows 7, 8, 11.25, empty, 12.5; Sheet2: {old,1,5,5} with 6.
	/// </summary>
	[Fact]
	public void LoadsWorkbook()
	{
		Rate r = new Rate();
		r.LoadWorkbook("rates.xls");

		// Sheet2's "old" replaces Sheet1's "Old" and keeps its place.
		Assert.Equal(new[] { "Base(0,2)", "Extra(10,-1)", "old(5,5)" }, r.ListColumn());
		// Workbook numbers come back as double through GetObject and as decimal through GetRate.
		Assert.Equal(1.5, r.GetObject("Base", 0));
		Assert.Null(r.GetObject("Base", 1));
		Assert.Equal(2.5m, r.GetRate("Base", 2));
		Assert.Equal(11.25, r.GetObject("Extra", 10));
		Assert.Null(r.GetObject("Extra", 11));
		Assert.Equal(12.5, r.GetObject("Extra", 12));
		Assert.Equal(3, r.DataCount("Extra"));
		Assert.Equal(6m, r.GetRate("Old", 5));
		Throws("not found", () => r.LoadWorkbook("none.xls"));
	}

	[Fact]
	public void WritesMarkup()
	{
		Rate r = new Rate();
		r.MakeColumn("A", 1, -1);
		r.MakeColumn("B", 0, 0);
		r.SetRate("A", 1, 1.5m);
		r.SetObject("A", 3, "t");
		// Each set index is written as a tag _N with a Data attribute, and unset indices are left
		// out. An empty column still gets its start and end tags.
		string a = "\t<A Min=\"1\" Max=\"-1\">\r\n\t\t<_1 Data=\"1.5\"/>\r\n\t\t<_3 Data=\"t\"/>\r\n\t</A>\r\n";

		Assert.Equal(a, r.MarkupOut(" a "));
		Assert.Equal(a + "\t<B Min=\"0\" Max=\"0\">\r\n\t</B>\r\n", r.MarkupOut());
		Throws("not found", () => r.MarkupOut("C"));
	}

	[Fact]
	public void ReadsMarkupBack()
	{
		Rate a = new Rate();
		a.MakeColumn("Base", 0, 3);
		a.MakeColumn("Open", 5, -1);
		a["Base", 2] = 1.25m;
		a.SetObject("Base", 3, "x");
		a.SetRate("Open", 9, 4m);

		Rate b = new Rate();
		b.MarkupIn("<Rate>" + a.MarkupOut() + "</Rate>", "Rate");
		Assert.Equal(a.ListColumn(), b.ListColumn());
		Assert.Equal(a.MarkupOut(), b.MarkupOut());
		Assert.Equal(2, b.FindIndex("Base", 1.25m, -1));
		Assert.Equal("x", b.GetObject("Base", 3));
	}

	[Fact]
	public void LoadsMarkupFile()
	{
		string file = Path.GetTempFileName();
		// The file has a byte-order mark, a declaration and a column outside the root. Only the
		// columns under RATE load, since the root name matches without regard to case. A replaces
		// the existing A, and Keep stays.
		File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Doc><Skip Min=\"0\" Max=\"0\"></Skip>"
			+ "<RATE><A Min=\"0\" Max=\"1\"><_1 Data=\"2.5\"/></A></RATE></Doc>", new UTF8Encoding(true));
		Rate r = new Rate();
		r.MakeColumn("Keep", 0, 0);
		r.MakeColumn("A", 0, 9);

		r.LoadMarkup(file, "rate");
		File.Delete(file);
		Assert.Equal(new[] { "Keep(0,0)", "A(0,1)" }, r.ListColumn());
		Assert.Equal(2.5m, r.GetObject("A", 1));
		Throws("not found", () => r.LoadMarkup(file, "rate"));
	}

	[Fact]
	public void RefusesBadMarkup()
	{
		Rate r = new Rate();
		// Each case breaks one nesting rule; the last uses an index tag that is not a number.
		Throws("must be in the root", () => r.MarkupIn("<Rate><A Min=\"0\" Max=\"1\"><B Min=\"0\" Max=\"1\"></B></A></Rate>", "Rate"));
		Throws("must be in a column", () => r.MarkupIn("<Rate><_1 Data=\"1\"/></Rate>", "Rate"));
		Throws("must be in a column", () => r.MarkupIn("<Rate><A Min=\"2\" Max=\"1\"><_1 Data=\"1\"/></A></Rate>", "Rate"));
		Throws("is invalid", () => r.MarkupIn("<Rate><A Min=\"0\" Max=\"1\"><_x Data=\"1\"/></A></Rate>", "Rate"));
	}

	[Fact]
	public void ExamplePrintsMarkupThatReadsBack()
	{
		string file = Path.GetTempFileName();
		TextWriter console = Console.Out;
		StringWriter first = new StringWriter();
		StringWriter second = new StringWriter();
		try
		{
			Console.SetOut(first);
			// The printed output is saved and fed back as a markup file. The equal second output
			// shows that columns and markup survive the round trip.
			Example.Program.Main(new[] { "rates.xls" });
			File.WriteAllText(file, first.ToString());
			Console.SetOut(second);
			Example.Program.Main(new[] { file });
		}
		finally
		{
			// Console output is restored even on failure, so later tests still print normally.
			Console.SetOut(console);
			File.Delete(file);
		}
		Assert.StartsWith("Base(0,2)", first.ToString());
		Assert.Contains("<Rate>\r\n\t<Base Min=\"0\" Max=\"2\">", first.ToString());
		Assert.Equal(first.ToString(), second.ToString());
	}
}
