/*
 * Contract for a link that wraps and unwraps data stores by position.
 */
using DevExpress.Xpo.DB;

namespace XPOPublication {
	public interface IChainLink {
		int ChainPosition { get; }
		IDataStore WrapDataStore(IDataStore sourceDataStore);
		IDataStore UnwrapDataStore(IDataStore chain);
	}
}
