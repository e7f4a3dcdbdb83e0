/*
 * Contract for publishing a data store and withdrawing that publication.
 */
using DevExpress.Xpo.DB;


namespace XPOPublication {
	public interface ITarget {
		void Publish(IDataStore source);
		void UnPublish();
	}
}
