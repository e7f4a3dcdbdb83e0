/*
 * Registers and unregisters a .NET Remoting IPC channel with binary formatters on a named port,
 * tracking whether it is registered so repeated calls are harmless.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace XPOPublication {
	public class IPCTargetChannel : IRemotingTargetChannel {
		string portName;
		bool ensureSecurity;
		TraceSwitch traceSwitch;
		IChannel registeredChannel;
		bool isRegistered;
		public IPCTargetChannel() {
		}
		public IPCTargetChannel(string portName, bool ensureSecurity) {
			this.portName = portName;
			this.ensureSecurity = ensureSecurity;
		}
		public string PortName {
			get { return portName; }
			set { portName = value; }
		}
		public bool EnsureSecurity {
			get { return ensureSecurity; }
			set { ensureSecurity = value; }
		}
		public TraceSwitch TraceSwitch {
			get {
				// Created on first access with level 2, which is Warning.
				if(traceSwitch == null)
					traceSwitch = new TraceSwitch("XPOPublication", "", "2");
				return traceSwitch;
			}
		}
		void IRemotingTargetChannel.Register() {
			if(isRegistered) {
				// A second Register only logs a warning and keeps the existing channel.
				Trace.TraceWarning("Remoting channel IPC:" + portName + " is already registered.");
			} else {
				Hashtable ipcChannelProperties = new Hashtable();
				// The channel name is the port name prefixed with IPC, so port Db gives IPCDb;
				// remoting rejects two channels with the same name.
				ipcChannelProperties["name"] = "IPC" + portName;
				ipcChannelProperties["portName"] = portName;
				registeredChannel = new IpcChannel(ipcChannelProperties, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider());
				// ensureSecurity is passed as the remoting flag that turns on channel security.
				ChannelServices.RegisterChannel(registeredChannel, ensureSecurity);
				Trace.TraceInformation("Remoting channel IPC:" + portName + " has been registered.");
				isRegistered = true;
			}
		}
		public bool IsRegistered {
			get {
				return isRegistered;
			}
		}
		void IRemotingTargetChannel.Unregister() {
			// Unregistering a channel that is not registered does nothing.
			if(!isRegistered) return;
			ChannelServices.UnregisterChannel(registeredChannel);
			registeredChannel = null;
			isRegistered = false;
		}
	}
}
