/*
 * Contract for building a remotable object over a data store and finalizing it.
 */
using System;
using DevExpress.Xpo.DB;


namespace XPOPublication {
	public interface IRemotableClassCreation {
		MarshalByRefObject CreateRemotableClass(IDataStore source);
		void FinalizeRemotableClass(MarshalByRefObject obj);
	}
}
