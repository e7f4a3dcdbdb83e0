// Stand-in for the data layer's logging store (see DataStore.cs): forwards each call to the nested
// store and writes one line a call, the call and the tables that it names.
using System;
using System.IO;

namespace DevExpress.Xpo.DB {
	public class DataStoreLogger : IDataStore {
		readonly IDataStore nestedDataStore;
		readonly TextWriter logWriter;
		public DataStoreLogger(IDataStore nestedDataStore, TextWriter logWriter) {
			this.nestedDataStore = nestedDataStore;
			this.logWriter = logWriter;
		}
		public IDataStore NestedDataStore { get { return nestedDataStore; } }
		public TextWriter LogWriter { get { return logWriter; } }
		public AutoCreateOption AutoCreateOption { get { return nestedDataStore.AutoCreateOption; } }
		void Log(string call, string[] tableNames) {
			lock(logWriter)
				logWriter.WriteLine(call + " " + string.Join(",", tableNames));
		}
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
			Log("ModifyData", Array.ConvertAll(dmlStatements, statement => statement.TableName));
			return nestedDataStore.ModifyData(dmlStatements);
		}
		public SelectedData SelectData(params SelectStatement[] selects) {
			Log("SelectData", Array.ConvertAll(selects, select => select.TableName));
			return nestedDataStore.SelectData(selects);
		}
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
			Log("UpdateSchema", Array.ConvertAll(tables, table => table.Name));
			return nestedDataStore.UpdateSchema(dontCreateIfFirstTableNotExist, tables);
		}
	}
}
