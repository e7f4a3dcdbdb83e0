/*
 * Tests PublicationManager in-process. Each test writes a publications XML to a temp file, loads
 * it, publishes it, and then calls the published store through .NET remoting as a client would.
 * The tests check that rows reach the in-memory source, that UnPublish withdraws the endpoint, and
 * that config errors raise exact exception types and messages. They also check that a cache-root
 * target reports the tables changed since a cookie and that a file logger link writes one line a
 * call. Each test picks a free loopback port and a source name of its own, so stores and endpoints
 * don't mix. The helpers are shared with ProgramTests.
 */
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
		/// <summary>
		/// The x prefix maps XML elements to XPOPublication types such as RemotingTarget or
		/// TCPTargetChannel; configs that use x: elements must start with this root.
		/// </summary>
		const string Root = "<XPOPublication xmlns:x=\"clr-namespace:XPOPublication;assembly=XPOPublication\">";
		// A publication of the source {1} whose target, from the rest of its opening tag on, is given; {0} is a free port.
		internal static string Config(string target, int port, string source) {
			return string.Format(Root + "<Publication Name=\"P\" SourceConnectionString=\"{1}\" SourceAutoCreateOption=\"CreateSchema\" " + target + "</Publication></XPOPublication>", port, source);
		}
		internal static PublicationManager Load(string xml) {
			// GetTempFileName creates an empty file, which is then overwritten; the file is left
			// behind afterwards.
			string fileName = Path.GetTempFileName();
			File.WriteAllText(fileName, xml);
			return PublicationManager.FromXml(fileName);
		}
		internal static int FreePort() {
			// Port 0 makes the system pick a free port; the listener is stopped at once so that
			// the publication can bind it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
		// As a client: creates the table, inserts a row and reads it back through the published store.
		internal static void RoundTrip(string uri, string table) {
			// GetObject only builds a proxy and nothing connects until the first call, so an
			// endpoint that is down fails at UpdateSchema.
			IDataStore client = (IDataStore)Activator.GetObject(typeof(IDataStore), uri);
			Assert.Equal(UpdateSchemaResult.SchemaExists, client.UpdateSchema(false, new DBTable(table)));
			client.ModifyData(new ModificationStatement(table, new object[] { 1, "one" }));
			object[][] rows = client.SelectData(new SelectStatement(table)).ResultSet[0];
			// The last row is checked rather than the only one, so RoundTrip can run twice against
			// a source that keeps its rows, as the republish test does.
			Assert.Equal(new object[] { 1, "one" }, rows[rows.Length - 1]);
		}

		/// <summary>
		/// The SOAP case uses an HTTP channel with binary encoding off, written in block form; in
		/// the IPC case the port only makes the pipe name unique.
		/// </summary>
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
				// UnPublish runs in finally, so a failed round trip still frees the port and
				// remoting name for later tests.
				manager.UnPublish();
			}
			// A second store over the same connection string shares the source's in-memory tables,
			// so finding exactly one row shows the client's insert reached the source under a name
			// new to this run.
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
			// Publishing the same manager again must bind the port and service name anew.
			manager.Publish();
			RoundTrip(uri, "Orders");
			manager.UnPublish();
		}

		[Fact]
		public void BlockFormPublishesLikeAttributeForm() {
			int port = FreePort();
			// This is the same kind of publication written wholly as child blocks: a Source block
			// instead of the attribute, a target element named by its full type name rather than
			// with x:, an explicit creation class, and a logger link writing to the fresh temp
			// file {1}.
			PublicationManager manager = Load(string.Format(Root + "<Publication Name=\"Block\">"
				+ "<Source><x:ConnectionStringSource><ConnectionString>Block</ConnectionString><AutoCreateOption>CreateSchema</AutoCreateOption></x:ConnectionStringSource></Source>"
				+ "<Target><XPOPublication.RemotingTarget><ServiceName>Block</ServiceName><Channels><x:TCPTargetChannel><Port>{0}</Port></x:TCPTargetChannel></Channels>"
				+ "<RemotableClassCreation><x:DefaultRemotableClassCreation /></RemotableClassCreation></XPOPublication.RemotingTarget></Target>"
				+ "<Links><x:FileLoggerLink><ChainPosition>1</ChainPosition><FileName>{1}</FileName></x:FileLoggerLink></Links></Publication></XPOPublication>", port, Path.GetTempFileName()));
			manager.Publish();
			try {
				RoundTrip("tcp://localhost:" + port + "/Block", "Orders");
			} finally {
				manager.UnPublish();
			}
		}

		/// <summary>
		/// A well-formed target for cases whose error lies elsewhere; port 1 is never bound, since
		/// these tests only load.
		/// </summary>
		const string Tcp = " Target=\"tcp://localhost:1/X\"";
		/// <summary>
		/// Each case breaks one rule. A missing source is reported before a missing target, and the
		/// x:NoSuchTarget case needs Root so that its prefix resolves.
		/// </summary>
		[Theory]
		[InlineData(typeof(ConfigFileFormatException), "The root element of the config file must be 'XPOPublication'.", "<Publications />")]
		[InlineData(typeof(ConfigFileFormatException), "The publication 'P' doesn't have either a SourceConnectionString attribute or a Source child block.", "<XPOPublication><Publication Name=\"P\"" + Tcp + " /></XPOPublication>")]
		[InlineData(typeof(ConfigFileFormatException), "The publication 'P' doesn't have any content in its Source child block.", "<XPOPublication><Publication Name=\"P\"" + Tcp + "><Source /></Publication></XPOPublication>")]
		[InlineData(typeof(ConfigFileFormatException), "The publication 'P' doesn't have either a Target attribute or a Target child block.", "<XPOPublication><Publication Name=\"P\" SourceConnectionString=\"S\" /></XPOPublication>")]
		[InlineData(typeof(ConfigFileFormatException), "The publication 'P' doesn't have any content in its Target child block.", "<XPOPublication><Publication Name=\"P\" SourceConnectionString=\"S\"><Target /></Publication></XPOPublication>")]
		[InlineData(typeof(ArgumentException), "No registered target creator for target URI: ftp://host/X", "<XPOPublication><Publication Name=\"P\" SourceConnectionString=\"S\" Target=\"ftp://host/X\" /></XPOPublication>")]
		[InlineData(typeof(TypeInstantiationException), "The type 'XPOPublication.NoSuchTarget, XPOPublication' can't be resolved.", Root + "<Publication Name=\"P\" SourceConnectionString=\"S\"><Target><x:NoSuchTarget /></Target></Publication></XPOPublication>")]
		[InlineData(typeof(TypeInstantiationException), "A property named 'NoSuchProperty' can't be found on the type 'RemotingTarget'.", "<XPOPublication><Publication Name=\"P\" SourceConnectionString=\"S\"><Target><XPOPublication.RemotingTarget><NoSuchProperty>1</NoSuchProperty></XPOPublication.RemotingTarget></Target></Publication></XPOPublication>")]
		public void ConfigErrorsSayWhatIsWrong(Type exceptionType, string message, string xml) {
			// Record.Exception gives null if Load succeeds, and IsType then fails.
			Exception exception = Record.Exception(() => Load(xml));
			Assert.IsType(exceptionType, exception);
			Assert.Equal(message, exception.Message);
		}

		[Fact]
		public void CacheRootNamesTheTablesChangedSinceTheCookie() {
			int port = FreePort();
			string uri = "tcp://localhost:" + port + "/Cache";
			// With CacheRootRemotableClassCreation, the published object also answers the
			// cache-to-cache calls and keeps DataCacheRoot's cookie counting.
			PublicationManager manager = Load(Config("><Target><x:RemotingTarget><ServiceName>Cache</ServiceName><Channels><x:TCPTargetChannel><Port>{0}</Port></x:TCPTargetChannel></Channels>"
				+ "<RemotableClassCreation><x:CacheRootRemotableClassCreation /></RemotableClassCreation></x:RemotingTarget></Target>", port, "Cache"));
			manager.Publish();
			try {
				ICacheToCacheCommunicationCore cache = (ICacheToCacheCommunicationCore)Activator.GetObject(typeof(ICacheToCacheCommunicationCore), uri);
				// A null cookie counts as age 0, and the returned cookie holds the number of
				// recorded changes, which is 0 here because schema updates record none.
				DataCacheCookie cookie = cache.UpdateSchema(null, new[] { new DBTable("Orders"), new DBTable("Customers") }, false).Cookie;
				RoundTrip(uri, "Orders");
				// RoundTrip's single ModifyData recorded Orders, so the age-0 cookie lists only
				// Orders, not the untouched Customers, and the answer carries age 1; asking with
				// that cookie then lists nothing.
				DataCacheResult result = cache.ProcessCookie(cookie);
				Assert.Equal(new[] { "Orders" }, result.UpdatedTableNames);
				Assert.Empty(cache.ProcessCookie(result.Cookie).UpdatedTableNames);
			} finally {
				manager.UnPublish();
			}
		}

		[Fact]
		public void FileLoggerLinkLogsEachCallAndClosesOnUnPublish() {
			int port = FreePort();
			string log = Path.GetTempFileName();
			PublicationManager manager = Load(Config("Target=\"tcp://localhost:{0}/Logged\"><Links><x:FileLoggerLink><ChainPosition>1</ChainPosition><FileName>" + log + "</FileName></x:FileLoggerLink></Links>", port, "Logged"));
			manager.Publish();
			RoundTrip("tcp://localhost:" + port + "/Logged", "Orders");
			manager.UnPublish();
			// The three lines follow RoundTrip's three calls in order as "call tables". The file
			// is read after UnPublish, which must close the logger's writer so that every line is
			// written out.
			Assert.Equal(new[] { "UpdateSchema Orders", "ModifyData Orders", "SelectData Orders" }, File.ReadAllLines(log));
		}
	}
}
