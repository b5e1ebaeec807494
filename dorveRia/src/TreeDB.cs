/*
 * Applies one edit to a tree of nodes stored in a database table through OLE DB, with the table
 * and column names and their types held in fields that callers can change first. A caller sets the
 * connection string, the event name and a pipe-delimited data string, then calls Process. Process
 * opens a connection and a transaction that every handler shares, runs the handler chosen by the
 * event name, and commits, or rolls back on an exception. A column whose type is "text" gets its
 * value quoted inline with single quotes doubled; other types go in as positional parameters.
 */
using System.Data;
using System.Data.OleDb;

namespace dorveRia
{
	public class TreeDB
	{
		/// <summary>
		/// Inputs read by Process: EventType picks the handler and EventData carries its
		/// pipe-delimited values, in a layout each handler describes.
		/// </summary>
		public string ConnectionString;
		public string EventType;
		public string EventData;
		
		/// <summary>
		/// Table and column names are concatenated into every SQL statement; each type field is
		/// compared to "text" to choose quoting or a parameter.
		/// </summary>
		private string DBTableName;
		private string NodeIdField;
		private string NodeParentField;
		private string NodeHtmlField;
		private string NodeIconField;
		private string NodeLevelIndexField;
		private string NodeExpandedField;
		private string NodeIdFieldType;
		private string NodeParentFieldType;
		private string NodeHtmlFieldType;
		private string NodeIconFieldType;
		private string NodeLevelIndexFieldType;
		private string NodeExpandedFieldType;

		/// <summary>
		/// Created in Process and used by every handler, so the handlers only work inside a Process
		/// call.
		/// </summary>
		private OleDbConnection oConn;
		private OleDbTransaction oTran;


		/// <summary>
		/// Defaults to a table named tree with every column treated as text; the TableName and
		/// FieldName_ methods override these.
		/// </summary>
		public TreeDB()
		{
			DBTableName = "tree";
			NodeIdField = "id";
			NodeParentField = "parent_id";
			NodeHtmlField = "html";
			NodeIconField = "icon";
			NodeLevelIndexField = "level_index";
			NodeExpandedField = "expanded";
			NodeIdFieldType = "text";
			NodeParentFieldType = "text";
			NodeHtmlFieldType = "text";
			NodeIconFieldType = "text";
			NodeLevelIndexFieldType = "text";
			NodeExpandedFieldType = "text";
		}


		//add a new node
		private int AddNode()
		{
			// Expects parent|id|html|icon|expanded, so fewer than five items makes the indexing
			// throw and Process roll back.
			string[] aData = EventData.Split('|');

			OleDbCommand oComm = new OleDbCommand();
			// INSERT ... SELECT reads the parent row, so the new level is the parent's plus one (a
			// parent at 2 gives 3), and nothing is inserted when no row has the parent id. For
			// non-text types Param runs in the order the ? marks appear, parent id twice included,
			// keeping the positional parameters aligned.
			string sqlQuery = "INSERT INTO " + DBTableName +
				"(" +
				NodeParentField + ", " +
				NodeIdField + ", " +
				NodeHtmlField + ", " +
				NodeIconField + ", " +
				NodeLevelIndexField + ", " +
				NodeExpandedField +
				")" +
				"SELECT " +
				(NodeParentFieldType == "text" ? "'" + aData[0].Replace("'", "''") + "'" : Param(oComm, aData[0])) + ", " +
				(NodeIdFieldType == "text" ? "'" + aData[1].Replace("'", "''") + "'" : Param(oComm, aData[1])) + ", " +
				(NodeHtmlFieldType == "text" ? "'" + aData[2].Replace("'", "''") + "'" : Param(oComm, aData[2])) + ", " +
				(NodeIconFieldType == "text" ? "'" + aData[3].Replace("'", "''") + "'" : Param(oComm, aData[3])) + ", " +
				NodeLevelIndexField + " + 1, " +
				(NodeExpandedFieldType == "text" ? "'" + aData[4].Replace("'", "''") + "'" : Param(oComm, aData[4])) + " " +
				"FROM " + DBTableName + " " +
				"WHERE " + NodeIdField + " = " +
				(NodeIdFieldType == "text" ? "'" + aData[0].Replace("'", "''") + "'" : Param(oComm, aData[0]));

			oComm.Connection = oConn;
			oComm.Transaction = oTran;
			oComm.CommandText = sqlQuery;
			oComm.ExecuteNonQuery();

			return 1;
		}

		//edit existing node html
		private int EditNode()
		{
			// Expects id|html.
			string[] aData = EventData.Split('|');

			OleDbCommand oComm = new OleDbCommand();
			string sqlQuery = "UPDATE " + DBTableName + " " +
				"SET " +
				NodeHtmlField + " = " +
				(NodeHtmlFieldType == "text" ? "'" + aData[1].Replace("'", "''") + "'" : Param(oComm, aData[1])) + " " +
				"WHERE " + NodeIdField + " = " +
				(NodeIdFieldType == "text" ? "'" + aData[0].Replace("'", "''") + "'" : Param(oComm, aData[0]));

			oComm.Connection = oConn;
			oComm.Transaction = oTran;
			oComm.CommandText = sqlQuery;
			oComm.ExecuteNonQuery();

			return 1;
		}
		
		//remove nodes - recursive
		private int RemoveNodes()
		{
			//EventData is delimited by | characters, each index contains one removed node id
			string[] aData = EventData.Split('|');
			OleDbCommand oComm = new OleDbCommand();

			// Builds the first IN list from the given ids, either quoted or as ? marks bound on
			// oComm.
			string sIds = "";
			foreach (string sId in aData)
			{
				if (sIds != "")
					sIds = sIds + ",";
				if (NodeIdFieldType == "text")
					sIds = sIds + "'" + sId.Replace("'", "''") + "'";
				else
					sIds = sIds + Param(oComm, sId);
			}

			// Deletes one generation per pass, then finds the rows whose parent was in that
			// generation as the next list; removing a leaf ends after one pass. Example: removing
			// a, with children b and c, deletes a, then b and c, then their children.
			do
			{
				//delete all nodes
				string sqlQuery = "DELETE FROM " + DBTableName + " WHERE " + NodeIdField + " IN (" + sIds + ")";
				oComm.Connection = oConn;
				oComm.Transaction = oTran;
				oComm.CommandText = sqlQuery;
				oComm.ExecuteNonQuery();
				
				// Runs on the same command because its bound parameters match the ? marks of the
				// DELETE one for one.
				sqlQuery = "SELECT " + NodeIdField + " FROM " + DBTableName + " WHERE " + NodeParentField + " IN (" + sIds + ")";
				oComm.CommandText = sqlQuery;
				oComm.Connection = oConn;
				oComm.Transaction = oTran;
				OleDbDataReader children = oComm.ExecuteReader();
				// Later lists hold child ids written inline, so a fresh command without parameters
				// is used.
				oComm = new OleDbCommand();
				sIds = "";
				while(children.Read())
				{
					if (sIds != "")
						sIds += ", ";
					if (NodeIdFieldType == "text")
					{
						string sId = children.GetString(0);
						sIds = sIds + "'" + sId.Replace("'", "''") + "'";	
					}
					else
					{
						sIds = sIds + children.GetInt32(0).ToString();
					}
				}
			
			} while (sIds != "");

			return 1;
		}

		//update level of node and all children
		private int UpdateLevel()
		{
			//EventData is a string delimited by | characters, each index contains new parent id and node id separated by , characters
			string[] aData = EventData.Split('|');
			// Each item is newParentId,nodeId.
			foreach (string s in aData)
			{
				//get leve index of new parent
				string[] ap = s.Split(',');
				string pid = ap[0];
				string id = ap[1];

				OleDbCommand oComm = new OleDbCommand();
				// If no row has the parent id, Read returns false and the following Get call
				// throws, so Process rolls back.
				string sqlQuery = "SELECT " + NodeLevelIndexField + " FROM " + DBTableName + " WHERE " + NodeIdField + " = " + (NodeIdFieldType == "text" ? "'" + pid.Replace("'", "''") + "'" : Param(oComm, pid));

				oComm.CommandText = sqlQuery;
				oComm.Connection = oConn;
				oComm.Transaction = oTran;
				OleDbDataReader oReader = oComm.ExecuteReader();
				oReader.Read();

				int iNewLevelIndex;
				// Only the type "numeric" is read as an integer; any other type is parsed from a
				// string.
				if (NodeLevelIndexFieldType == "numeric")
					iNewLevelIndex = oReader.GetInt32(0);
				else
					iNewLevelIndex = int.Parse(oReader.GetString(0));
				iNewLevelIndex = iNewLevelIndex + 1;

				//update node parent and level index
				oComm = new OleDbCommand();
				// Moves the node under the new parent and sets its level to the parent's plus one.
				sqlQuery = "UPDATE " + DBTableName + " " +
					"SET " +
					NodeParentField + " = " + (NodeParentFieldType == "text" ? "'" + pid.Replace("'", "''") + "'" : Param(oComm, pid)) + ", " +
					NodeLevelIndexField + " = " + (NodeLevelIndexFieldType == "text" ? "'" + iNewLevelIndex.ToString() + "'" : iNewLevelIndex.ToString()) + " " +
					"WHERE " + NodeIdField + " = " + (NodeIdFieldType == "text" ? "'" + id.Replace("'", "''") + "'" : Param(oComm, id));
				oComm.CommandText = sqlQuery;
				oComm.Connection = oConn;
				oComm.Transaction = oTran;
				oComm.ExecuteNonQuery();

				oComm = new OleDbCommand();
				string Ids;
				if (NodeIdFieldType == "text")
					Ids = "'" + id.Replace("'", "''") + "'";
				else
					Ids = Param(oComm, id);

				// Walks down one generation per pass, each one level deeper than the last: a
				// parent at 1 puts the node at 2, its children at 3 and grandchildren at 4. The
				// first pass binds the node id once and both statements reuse that parameter;
				// later passes inline the child ids on a fresh command.
				do
				{
					iNewLevelIndex = iNewLevelIndex + 1;
					sqlQuery = "UPDATE " + DBTableName + " " +
						"SET " +
						NodeLevelIndexField + " = " + (NodeLevelIndexFieldType == "text" ? "'" + iNewLevelIndex.ToString() + "'" : iNewLevelIndex.ToString()) + " " +
						"WHERE " + NodeParentField + " IN (" + Ids + ")";
					oComm.CommandText = sqlQuery;
					oComm.Connection = oConn;
					oComm.Transaction = oTran;
					oComm.ExecuteNonQuery();
									
					sqlQuery = "SELECT " + NodeIdField + " FROM " + DBTableName + " WHERE " + NodeParentField + " IN (" + Ids + ")";
					oComm.CommandText = sqlQuery;
					oComm.Connection = oConn;
					oComm.Transaction = oTran;
					oReader = oComm.ExecuteReader();
					oComm = new OleDbCommand();
					Ids = "";
					while(oReader.Read())
					{
						if (Ids != "")
							Ids += ", ";
						if (NodeIdFieldType == "text")
						{
							string sChildId = oReader.GetString(0);
							Ids = Ids + "'" + sChildId.Replace("'", "''") + "'";
						}
						else
						{
							Ids = Ids + oReader.GetInt32(0).ToString();
						}
					}
				
				} while (Ids != "");
				
			}
			return 1;
		}


		//a value for a field that is not text: a parameter of the command, at the ? that it returns
		private string Param(OleDbCommand oComm, string sValue)
		{
			// OLE DB binds ? by position, not by name, so callers must call this in the order the
			// marks appear in the final SQL.
			oComm.Parameters.AddWithValue("?", sValue);
			return "?";
		}

		public int Process()
		{
			oConn = new OleDbConnection(ConnectionString);
	
			oConn.Open();
			// One ReadCommitted transaction covers every statement of the handler, so a multi-step
			// remove or level update is kept or undone as a whole.
			oTran = oConn.BeginTransaction(IsolationLevel.ReadCommitted);

			int iReturnedCode = 0;

			try
			{
				// Each handler returns 1 on success; an unknown event throws and lands in the
				// catch.
				switch (EventType)
				{
					case "Add":
						iReturnedCode = AddNode();
						break;

					case "Edit":
						iReturnedCode = EditNode();
						break;

					case "Remove":
						iReturnedCode = RemoveNodes();
						break;

					case "UpdateLevel":
						iReturnedCode = UpdateLevel();
						break;

					default:
						throw new System.Exception("Event " + EventType + " is invalid or not supported.");					
				} 
				
				oTran.Commit();
			}
			catch(System.Exception)
			{
				// Rolls back and returns -1 when the transaction still has a connection; otherwise
				// control falls through to return iReturnedCode.
				if (oTran != null && oTran.Connection != null)
				{
					oTran.Rollback();
					return -1;
				}
			}
			finally
			{
				// Runs on every path, the early -1 return included.
				if (oConn.State == ConnectionState.Open)
					oConn.Close();
			}
            
			return iReturnedCode;
		}
		
		/// <summary>
		/// Takes effect on the next Process call, as every statement reads these names when it is
		/// built.
		/// </summary>
		public void TableName(string sTableName)
		{
			DBTableName = sTableName;
		}
		
		/// <summary>
		/// Single-argument overloads keep the column as text; passing any other type makes that
		/// column's values go in as parameters.
		/// </summary>
		public void FieldName_ID(string sFieldName)
		{
			FieldName_ID(sFieldName, "text");
		}
		public void FieldName_ID(string sFieldName, string sFieldType)
		{
			NodeIdField = sFieldName;
			NodeIdFieldType = sFieldType;
		}
		
		public void FieldName_Parent(string sFieldName)
		{
			FieldName_Parent(sFieldName, "text");
		}
		public void FieldName_Parent(string sFieldName, string sFieldType)
		{
			NodeParentField = sFieldName;
			NodeParentFieldType = sFieldType;
		}
		
		public void FieldName_Html(string sFieldName)
		{
			FieldName_Html(sFieldName, "text");
		}
		public void FieldName_Html(string sFieldName, string sFieldType)
		{
			NodeHtmlField = sFieldName;
			NodeHtmlFieldType = sFieldType;
		}
		
		public void FieldName_Icon(string sFieldName)
		{
			FieldName_Icon(sFieldName, "text");
		}
		public void FieldName_Icon(string sFieldName, string sFieldType)
		{
			NodeIconField = sFieldName;
			NodeIconFieldType = sFieldType;
		}
		
		public void FieldName_LevelIndex(string sFieldName)
		{
			FieldName_LevelIndex(sFieldName, "text");
		}
		/// <summary>
		/// Type "numeric" makes UpdateLevel read the level as an integer; any type but "text"
		/// writes it unquoted.
		/// </summary>
		public void FieldName_LevelIndex(string sFieldName, string sFieldType)
		{
			NodeLevelIndexField = sFieldName;
			NodeLevelIndexFieldType = sFieldType;	
		}
		
		public void FieldName_Expanded(string sFieldName)
		{
			FieldName_Expanded(sFieldName, "text");
		}
		public void FieldName_Expanded(string sFieldName, string sFieldType)
		{
			NodeExpandedField = sFieldName;
			NodeExpandedFieldType = sFieldType;
		}
		         
	}
}
