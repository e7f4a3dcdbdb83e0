/*
 * Contract for anything that can supply an XPO data store.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.DB;


namespace XPOPublication {
	public interface ISource {
		IDataStore GetDataStore();
	}
}
