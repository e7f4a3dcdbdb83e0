/*
 * Supplies an XPO data store built from a connection string and an auto-create option, set through
 * the constructor or properties.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;


namespace XPOPublication {
	public class ConnectionStringSource : ISource {
		string connectionString;
		AutoCreateOption autoCreateOption;
		public ConnectionStringSource() {
		}
		public ConnectionStringSource(string connectionString, AutoCreateOption autoCreateOption) {
			this.connectionString = connectionString;
			this.autoCreateOption = autoCreateOption;
		}
		public string ConnectionString {
			get { return connectionString; }
			set { connectionString = value; }
		}
		public AutoCreateOption AutoCreateOption {
			get { return autoCreateOption; }
			set { autoCreateOption = value; }
		}
		/// <summary>
		/// Each call asks XpoDefault for a provider, so property changes apply to the next call.
		/// </summary>
		IDataStore ISource.GetDataStore() {
			return XpoDefault.GetConnectionProvider(connectionString, autoCreateOption);
		}
	}
}
