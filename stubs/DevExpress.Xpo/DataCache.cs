// Stand-in for the data layer's cache root and its cache-to-cache calls (see DataStore.cs): the
// cookie's age counts the table changes, and a result names the tables changed since the caller's cookie.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Xpo.DB.Helpers;

namespace DevExpress.Xpo.DB.Helpers {
	[Serializable]
	public class DataCacheCookie {
		public int Age;
		public DataCacheCookie(int age) { Age = age; }
	}
	[Serializable]
	public class DataCacheResult {
		public DataCacheCookie Cookie;
		public string[] UpdatedTableNames;
	}
	[Serializable]
	public class DataCacheModificationResult : DataCacheResult {
		public ModificationResult ModificationResult;
	}
	[Serializable]
	public class DataCacheSelectDataResult : DataCacheResult {
		public SelectedData SelectedData;
	}
	[Serializable]
	public class DataCacheUpdateSchemaResult : DataCacheResult {
		public UpdateSchemaResult UpdateSchemaResult;
	}
}

namespace DevExpress.Xpo.DB {
	public interface ICacheToCacheCommunicationCore {
		DataCacheModificationResult ModifyData(DataCacheCookie cookie, ModificationStatement[] dmlStatements);
		DataCacheResult NotifyDirtyTables(DataCacheCookie cookie, params string[] dirtyTablesNames);
		DataCacheResult ProcessCookie(DataCacheCookie cookie);
		DataCacheSelectDataResult SelectData(DataCacheCookie cookie, SelectStatement[] selects);
		DataCacheUpdateSchemaResult UpdateSchema(DataCacheCookie cookie, DBTable[] tables, bool dontCreateIfFirstTableNotExist);
	}
	public interface ICachedDataStore : ICacheToCacheCommunicationCore, IDataStore { }

	public class DataCacheRoot : ICachedDataStore {
		readonly IDataStore nested;
		// The table changed at each age, oldest first.
		readonly List<string> changes = new List<string>();
		public DataCacheRoot(IDataStore nested) { this.nested = nested; }
		public AutoCreateOption AutoCreateOption { get { return nested.AutoCreateOption; } }
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
			ModificationResult result = nested.ModifyData(dmlStatements);
			lock(changes)
				changes.AddRange(dmlStatements.Select(statement => statement.TableName));
			return result;
		}
		public SelectedData SelectData(params SelectStatement[] selects) { return nested.SelectData(selects); }
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) { return nested.UpdateSchema(dontCreateIfFirstTableNotExist, tables); }
		public DataCacheModificationResult ModifyData(DataCacheCookie cookie, ModificationStatement[] dmlStatements) {
			return Answer(cookie, new DataCacheModificationResult { ModificationResult = ModifyData(dmlStatements) });
		}
		public DataCacheResult NotifyDirtyTables(DataCacheCookie cookie, params string[] dirtyTablesNames) {
			lock(changes)
				changes.AddRange(dirtyTablesNames);
			return ProcessCookie(cookie);
		}
		public DataCacheResult ProcessCookie(DataCacheCookie cookie) { return Answer(cookie, new DataCacheResult()); }
		public DataCacheSelectDataResult SelectData(DataCacheCookie cookie, SelectStatement[] selects) {
			return Answer(cookie, new DataCacheSelectDataResult { SelectedData = SelectData(selects) });
		}
		public DataCacheUpdateSchemaResult UpdateSchema(DataCacheCookie cookie, DBTable[] tables, bool dontCreateIfFirstTableNotExist) {
			return Answer(cookie, new DataCacheUpdateSchemaResult { UpdateSchemaResult = UpdateSchema(dontCreateIfFirstTableNotExist, tables) });
		}
		T Answer<T>(DataCacheCookie cookie, T result) where T : DataCacheResult {
			lock(changes) {
				int age = cookie == null ? 0 : cookie.Age;
				result.UpdatedTableNames = changes.Skip(age).Distinct().ToArray();
				result.Cookie = new DataCacheCookie(changes.Count);
			}
			return result;
		}
	}
}
