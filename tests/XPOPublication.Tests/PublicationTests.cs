using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Helpers;
using Xunit;

// Remoting channels and names are global to the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XPOPublication.Tests {
	public class PublicationTests {
		// Mono's binary HTTP client sink never releases its connections, so a client's third call
		// would wait for one of the default two.
		static PublicationTests() { ServicePointManager.DefaultConnectionLimit = 100; }
		const string Root = "<XPOPublication xmlns:x=\"clr-namespace:XPOPublication;assembly=XPOPublication\">";
		// A publication of the source {1} whose target, from the rest of its opening tag on, is given; {0} is a free port.
		public static string Config(string target, int port, string source) {
			return string.Format(Root + "<Publication Name=\"P\" SourceConnectionString=\"{1}\" SourceAutoCreateOption=\"CreateSchema\" " + target + "</Publication></XPOPublication>", port, source);
		}
		public static PublicationManager Load(string xml) {
			string fileName = Path.GetTempFileName();
			File.WriteAllText(fileName, xml);
			return PublicationManager.FromXml(fileName);
		}
		public static int FreePort() {
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
		// As a client: creates the table, inserts a row and reads it back through the published store.
		public static void RoundTrip(string uri, string table) {
			IDataStore client = (IDataStore)Activator.GetObject(typeof(IDataStore), uri);
			Assert.Equal(UpdateSchemaResult.SchemaExists, client.UpdateSchema(false, new DBTable(table)));
			client.ModifyData(new ModificationStatement(table, new object[] { 1, "one" }));
			object[][] rows = client.SelectData(new SelectStatement(table)).ResultSet[0];
			Assert.Equal(new object[] { 1, "one" }, rows[rows.Length - 1]);
		}

		[Theory]
		[InlineData("tcp://localhost:{0}/Tcp", "Target=\"tcp://localhost:{0}/Tcp\">")]
		[InlineData("http://localhost:{0}/Http", "Target=\"http://localhost:{0}/Http\">")]
		[InlineData("http://localhost:{0}/Soap", "><Target><x:RemotingTarget><ServiceName>Soap</ServiceName><Channels><x:HTTPTargetChannel><Port>{0}</Port><UseBinaryEncoding>false</UseBinaryEncoding></x:HTTPTargetChannel></Channels></x:RemotingTarget></Target>")]
		[InlineData("ipc://XPOPublicationTest{0}/Ipc", "Target=\"ipc://XPOPublicationTest{0}/Ipc\">")]
		public void ChannelCarriesClientCallsToSource(string uri, string target) {
			int port = FreePort();
			PublicationManager manager = Load(Config(target, port, "Channel" + port));
			manager.Publish();
			try {
				RoundTrip(string.Format(uri, port), "Orders");
			} finally {
				manager.UnPublish();
			}
			IDataStore source = XpoDefault.GetConnectionProvider("Channel" + port, AutoCreateOption.None);
			Assert.Single(source.SelectData(new SelectStatement("Orders")).ResultSet[0]);
		}

		[Fact]
		public void UnPublishWithdrawsAndPublishAgainWorks() {
			int port = FreePort();
			string uri = "tcp://localhost:" + port + "/Again";
			PublicationManager manager = Load(Config("Target=\"" + uri + "\">", port, "Again"));
			manager.Publish();
			RoundTrip(uri, "Orders");
			manager.UnPublish();
			Assert.ThrowsAny<Exception>(() => RoundTrip(uri, "Orders"));
			manager.Publish();
			RoundTrip(uri, "Orders");
			manager.UnPublish();
		}
	}
}
