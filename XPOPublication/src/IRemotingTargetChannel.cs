/*
 * Contract for a remoting channel that can be registered and unregistered.
 */
using System.Runtime.Remoting.Channels;

namespace XPOPublication {
	public interface IRemotingTargetChannel {
		void Register();
		void Unregister();
	}
}
