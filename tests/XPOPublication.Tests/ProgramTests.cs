/*
 * Runs the built Publish and service programs as child processes under mono and mono-service, then
 * checks their console output, their exit codes and whether their TCP port accepts connections.
 * The config text, free ports and client round trips come from the PublicationTests helpers, which
 * are imported statically. Each test works in fresh temporary folders. The service is stopped by
 * passing kill the process id that mono-service writes to its lock file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static XPOPublication.Tests.PublicationTests;

namespace XPOPublication.Tests {
	// Runs the built programs, copied beside the tests, as a user does.
	public class ProgramTests {
		/// <summary>
		/// This is the tests' output folder, where the programs and their assemblies must sit;
		/// Publish.exe also runs with it as its working folder.
		/// </summary>
		static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Input and output are redirected, which needs UseShellExecute off, so a test can answer a
		/// prompt and read everything the program writes.
		/// </summary>
		static Process Start(string fileName, string arguments, string folder) {
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}
		static bool Listening(int port) {
			try {
				new TcpClient("localhost", port).Close();
				return true;
			} catch(SocketException) {
				return false;
			}
		}
		/// <summary>
		/// Polls every 100 ms for about ten seconds in all, then checks once more so that a late
		/// success still counts.
		/// </summary>
		static bool WaitFor(Func<bool> condition) {
			for(int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}
		/// <summary>
		/// Reading to the end first keeps the child from blocking on a full output pipe; the
		/// process must then exit within ten seconds.
		/// </summary>
		static string Output(Process process) {
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(10000));
			return output;
		}
		static string TempFolder() {
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
		// The service's files in a folder of its own, with the given publications.xml.
		static string ServiceFolder(string publications) {
			string folder = TempFolder();
			foreach(string file in new[] { "XPOPublicationService.exe", "XPOPublicationService.exe.config", "XPOPublication.dll", "DevExpress.Xpo.dll" })
				File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
			File.WriteAllText(Path.Combine(folder, "publications.xml"), publications);
			return folder;
		}

		/// <summary>
		/// The loop stops at the ready prompt, or at the end of output if the prompt never appears.
		/// An empty line then ends the program, after which the port must refuse connections.
		/// </summary>
		[Fact]
		public void PublishServesTheCustomConfigUntilReturn() {
			int port = FreePort();
			string config = Path.Combine(TempFolder(), "custom.xml");
			File.WriteAllText(config, Config("Target=\"tcp://localhost:{0}/Publish\">", port, "Publish"));
			Process publish = Start("mono", "Publish.exe " + config, built);
			string output = "", line;
			while((line = publish.StandardOutput.ReadLine()) != null && line != "Publication is ready. Hit return to terminate.")
				output += line + "\n";
			Assert.Contains("Using custom config file '" + config + "'.", output);
			RoundTrip("tcp://localhost:" + port + "/Publish", "Orders");
			publish.StandardInput.WriteLine();
			Output(publish);
			Assert.False(Listening(port));
		}

		[Fact]
		public void PublishEndsOnAMissingConfigOrTwoArguments() {
			Assert.StartsWith("An exception occured: ", Output(Start("mono", "Publish.exe missing.xml", built)).Split('\n')[2]);
			Assert.Equal("Syntax: Publish.exe [configFileName.xml]\n", Output(Start("mono", "Publish.exe a b", built)));
		}

		/// <summary>
		/// The launcher must exit within ten seconds while the daemon keeps listening; -d points
		/// the service at its folder, since the launcher runs from another one.
		/// </summary>
		[Fact]
		public void ServiceStartsAndStopsUnderMonoService() {
			int port = FreePort();
			string folder = ServiceFolder(Config("Target=\"tcp://localhost:{0}/Service\">", port, "Service"));
			string lockFile = Path.Combine(folder, "service.lock");
			Output(Start("mono-service", "-l:" + lockFile + " -d:" + folder + " XPOPublicationService.exe", TempFolder()));
			Assert.True(WaitFor(() => Listening(port)));
			RoundTrip("tcp://localhost:" + port + "/Service", "Orders");
			Output(Start("kill", File.ReadAllText(lockFile).Trim(), folder));
			Assert.True(WaitFor(() => !Listening(port)));
		}

		/// <summary>
		/// This config has no app settings but sends trace output to the console. --no-daemon keeps
		/// the service in the foreground, so its message and exit code reach the test.
		/// </summary>
		[Fact]
		public void ServiceStartFailsWithoutItsAppSetting() {
			string folder = ServiceFolder("<XPOPublication />");
			File.WriteAllText(Path.Combine(folder, "XPOPublicationService.exe.config"), "<configuration><system.diagnostics><trace><listeners>"
				+ "<add name=\"console\" type=\"System.Diagnostics.ConsoleTraceListener\" /></listeners></trace></system.diagnostics></configuration>");
			Process service = Start("mono-service", "--no-daemon -l:service.lock XPOPublicationService.exe", folder);
			Assert.Contains("The app setting for the configuration file couldn't be found.", Output(service));
			Assert.NotEqual(0, service.ExitCode);
		}
	}
}
