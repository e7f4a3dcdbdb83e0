/*
 * Hands out a remoting object that wraps the given data store in a DataCacheRoot; finalizing needs
 * no cleanup.
 */
using System;
using DevExpress.Xpo.DB;


namespace XPOPublication {
	public class CacheRootRemotableClassCreation : IRemotableClassCreation {
		public CacheRootRemotableClassCreation() {
		}
		MarshalByRefObject IRemotableClassCreation.CreateRemotableClass(IDataStore source) {
			return new RemotableClass(new DataCacheRoot(source));
		}
		void IRemotableClassCreation.FinalizeRemotableClass(MarshalByRefObject obj) {
		}
	}
}
