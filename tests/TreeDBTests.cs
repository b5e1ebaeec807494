/*
 * Checks TreeDB's Add, Edit, Remove and UpdateLevel events against real SQLite files: each test
 * builds a small tree, passes an event type and pipe-separated event data to Process, and compares
 * the rows afterwards as flattened strings. Process gets an OLE DB style connection string, which
 * the System.Data.OleDb classes in stubs/OleDb.cs hand to SQLite. Setup and checks go straight to
 * SQLite through Execute and Rows, each opening its own connection, so nothing is shared with the
 * TreeDB under test. The last test makes the same kind of change through a page method on the
 * hosted site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dorveRia;
using Mono.Data.Sqlite;
using Xunit;

namespace BackEnd.Tests
{
	public class TreeDBTests
	{
		// A database made from the shipped schema, holding root > a > a1 > a1x and root > b
		static string NewTree(string path)
		{
			Execute(path, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tree.sql")));
			// Each row is id, parent id and level; the root's parent is the empty string.
			string[][] nodes = { new[] { "root", "", "0" }, new[] { "a", "root", "1" }, new[] { "a1", "a", "2" }, new[] { "a1x", "a1", "3" }, new[] { "b", "root", "1" } };
			foreach (string[] node in nodes)
				Execute(path, "INSERT INTO tree (id, parent_id, html, icon, level_index, expanded) VALUES (@p0, @p1, @p0, @p3, @p2, @p4)", node[0], node[1], node[2], "", "false");
			return path;
		}

		static string NewTree()
		{
			return NewTree(Path.GetTempFileName());
		}

		static void Execute(string path, string sql, params object[] values)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
			{
				connection.Open();
				SqliteCommand command = new SqliteCommand(sql, connection);
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}

		// Every row of the query, its fields joined by |, the rows by ;
		static string Rows(string path, string sql)
		{
			List<string> rows = new List<string>();
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
			{
				connection.Open();
				SqliteDataReader reader = new SqliteCommand(sql, connection).ExecuteReader();
				while (reader.Read())
				{
					object[] fields = new object[reader.FieldCount];
					reader.GetValues(fields);
					// A NULL field comes out empty, as in 1||0 below.
					rows.Add(string.Join("|", fields));
				}
			}
			return string.Join(";", rows);
		}

		static string Levels(string path)
		{
			return Rows(path, "SELECT id, parent_id, level_index FROM tree ORDER BY id");
		}

		static int Process(string path, string eventType, string eventData, TreeDB tree = null)
		{
			tree = tree ?? new TreeDB();
			tree.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;
			tree.EventType = eventType;
			tree.EventData = eventData;
			return tree.Process();
		}

		[Fact]
		public void AddInsertsTheNodeOneLevelBelowItsParent()
		{
			string path = NewTree();
			// The data is parent|id|html|icon|expanded; parent a1 sits at level 2, so the new node
			// gets 3.
			Assert.Equal(1, Process(path, "Add", "a1|n|<b>New</b>|leaf.gif|true"));
			Assert.Equal("a1|n|<b>New</b>|leaf.gif|3|true", Rows(path, "SELECT parent_id, id, html, icon, level_index, expanded FROM tree WHERE html LIKE '<b>%'"));
		}

		[Fact]
		public void EditChangesTheHtml()
		{
			string path = NewTree();
			Assert.Equal(1, Process(path, "Edit", "a1|It's new"));
			Assert.Equal("a|a;a1|It's new;a1x|a1x;b|b;root|root", Rows(path, "SELECT id, html FROM tree ORDER BY id"));
		}

		[Fact]
		public void RemoveDeletesTheNodesAndAllTheirDescendants()
		{
			string path = NewTree();
			// Removing a1 also takes a1x; removing b leaves only root and a.
			Assert.Equal(1, Process(path, "Remove", "a1|b"));
			Assert.Equal("a|root|1;root||0", Levels(path));
		}

		[Fact]
		public void UpdateLevelMovesEachNodeAndItsDescendants()
		{
			string path = NewTree();
			// Each |-separated pair reads parent,node: a1 goes under b and b under a, and since b
			// ends at level 2 its descendants follow, a1 at 3 and a1x at 4.
			Assert.Equal(1, Process(path, "UpdateLevel", "b,a1|a,b"));
			Assert.Equal("a|root|1;a1|b|3;a1x|a1|4;b|a|2;root||0", Levels(path));
		}

		[Fact]
		public void UnknownEventTypeChangesNothing()
		{
			string path = NewTree();
			string before = Rows(path, "SELECT * FROM tree ORDER BY id");
			Assert.Equal(-1, Process(path, "Move", "b,a"));
			Assert.Equal(before, Rows(path, "SELECT * FROM tree ORDER BY id"));
		}

		[Fact]
		public void NamedTableWithNumericFields()
		{
			string path = Path.GetTempFileName();
			Execute(path, "CREATE TABLE nodes (node_id integer, parent_node integer, caption text, image integer, depth integer, is_open text)");
			for (int id = 1; id <= 3; id++)
				Execute(path, "INSERT INTO nodes VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", id, id == 1 ? null : (object)(id - 1), "node " + id, "", id - 1, "true");
			TreeDB tree = new TreeDB();
			tree.TableName("nodes");
			tree.FieldName_ID("node_id", "numeric");
			tree.FieldName_Parent("parent_node", "numeric");
			tree.FieldName_Html("caption");
			tree.FieldName_Icon("image", "numeric");
			tree.FieldName_LevelIndex("depth", "numeric");
			tree.FieldName_Expanded("is_open");
			string nodes = "SELECT node_id, parent_node, depth FROM nodes ORDER BY node_id";

			Assert.Equal(1, Process(path, "Add", "1|4|four||false", tree));
			// Moves node 2 under node 4, which is at depth 1: node 2 goes to depth 2 and its child
			// 3 to depth 3.
			Assert.Equal(1, Process(path, "UpdateLevel", "4,2", tree));
			Assert.Equal("1||0;2|4|2;3|2|3;4|1|1", Rows(path, nodes));
			Assert.Equal(1, Process(path, "Remove", "4", tree));
			Assert.Equal("1||0", Rows(path, nodes));
		}

		[Fact]
		public void ExamplePageTreeMethodChangesItsDatabase()
		{
			PageHost site = PageHost.Site;
			// The database is built at tree.db inside the site directory, where the example page's
			// Tree method is expected to find it.
			string path = NewTree(Path.Combine(PageHost.SiteDir, "tree.db"));
			string[] response = site.Request("Default.aspx", "<ob_post eventname=\"Tree\"><param name=\"eventType\"><![CDATA[Add]]></param>" +
				"<param name=\"eventData\"><![CDATA[b|page|From the page||false]]></param></ob_post>");
			Assert.Equal("1", response[2]);
			Assert.Equal("b|From the page|2", Rows(path, "SELECT parent_id, html, level_index FROM tree WHERE html LIKE 'From%'"));
		}
	}
}
