// Stand-in for the data layer that the project publishes (no registry serves it here): only the
// types and members that the project's files use, written from those callers. A store keeps its
// tables in memory, one set of tables a connection string; no SQL, criteria or object layer.
using System;
using System.Collections.Generic;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo {
	public static class XpoDefault {
		static readonly Dictionary<string, Dictionary<string, List<object[]>>> databases = new Dictionary<string, Dictionary<string, List<object[]>>>();
		/// <summary>
		/// Unlike XPO, which picks a database provider from the connection string, this stub uses
		/// the string only as a key into shared in-memory tables, so stores made from the same
		/// string see the same rows.
		/// </summary>
		public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption) {
			lock(databases) {
				Dictionary<string, List<object[]>> tables;
				if(!databases.TryGetValue(connectionString, out tables))
					databases[connectionString] = tables = new Dictionary<string, List<object[]>>();
				return new InMemoryDataStore(tables, autoCreateOption);
			}
		}
	}
}

namespace DevExpress.Xpo.DB {
	public enum AutoCreateOption { None, CreateSchema }
	public enum UpdateSchemaResult { SchemaExists, FirstTableNotExists }

	public interface IDataStore {
		AutoCreateOption AutoCreateOption { get; }
		ModificationResult ModifyData(params ModificationStatement[] dmlStatements);
		SelectedData SelectData(params SelectStatement[] selects);
		UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables);
	}

	[Serializable]
	public class DBTable {
		public string Name;
		public DBTable(string name) { Name = name; }
	}
	[Serializable]
	public class SelectStatement {
		public string TableName;
		public SelectStatement(string tableName) { TableName = tableName; }
	}
	[Serializable]
	public class ModificationStatement {
		public string TableName;
		public object[][] Rows;
		public ModificationStatement(string tableName, params object[][] rows) {
			TableName = tableName;
			Rows = rows;
		}
	}
	[Serializable]
	public class SelectedData {
		// The rows of each select statement's table, in the statements' order.
		public object[][][] ResultSet;
	}
	[Serializable]
	public class ModificationResult { }

	class InMemoryDataStore : IDataStore {
		readonly Dictionary<string, List<object[]>> tables;
		readonly AutoCreateOption autoCreateOption;
		public InMemoryDataStore(Dictionary<string, List<object[]>> tables, AutoCreateOption autoCreateOption) {
			this.tables = tables;
			this.autoCreateOption = autoCreateOption;
		}
		public AutoCreateOption AutoCreateOption { get { return autoCreateOption; } }
		List<object[]> Table(string name) {
			List<object[]> rows;
			if(!tables.TryGetValue(name, out rows))
				throw new InvalidOperationException("The table '" + name + "' doesn't exist.");
			return rows;
		}
		/// <summary>
		/// Here each statement only appends its rows, unlike XPO, whose statements insert, update
		/// or delete.
		/// </summary>
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
			lock(tables)
				foreach(ModificationStatement statement in dmlStatements)
					Table(statement.TableName).AddRange(statement.Rows);
			return new ModificationResult();
		}
		public SelectedData SelectData(params SelectStatement[] selects) {
			SelectedData result = new SelectedData();
			lock(tables)
				result.ResultSet = Array.ConvertAll(selects, select => Table(select.TableName).ToArray());
			return result;
		}
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
			lock(this.tables) {
				if(dontCreateIfFirstTableNotExist && tables.Length > 0 && !this.tables.ContainsKey(tables[0].Name))
					return UpdateSchemaResult.FirstTableNotExists;
				foreach(DBTable table in tables) {
					if(this.tables.ContainsKey(table.Name))
						continue;
					if(autoCreateOption == AutoCreateOption.None)
						throw new InvalidOperationException("The table '" + table.Name + "' doesn't exist and AutoCreateOption is None.");
					this.tables[table.Name] = new List<object[]>();
				}
			}
			return UpdateSchemaResult.SchemaExists;
		}
	}
}
