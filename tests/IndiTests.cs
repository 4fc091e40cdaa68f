/*
 * Checks the INDI side over real sockets: the program's own server publishing a file-backed
 * capture source, a capture source driving an external indiserver's simulator camera, and failed
 * connections. Each test takes an unused port from Frames.FreePort and polls with StartTests.Wait,
 * because properties and frames arrive asynchronously after connecting. GetProperty cross-checks
 * values with a separate client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AstroFiles;
using CameraCapture;
using INDI;
using RALVILOR;
using Xunit;

namespace Tests
{
	public class IndiTests
	{
		[Fact]
		public void ServerPublishesASourceToClients()
		{
			int port = Frames.FreePort();
			// Set before StartServer so the server listens on the free port that both clients
			// below connect to.
			MainForm.ServerAddress = "127.0.0.1:" + port;
			CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 2));
			INDIClient client = new INDIClient();
			INDIClient quiet = new INDIClient();
			try
			{
				MainForm.StartServer();
				Assert.True(MainForm.IsServerRunning());
				client.Connect("127.0.0.1", port);
				quiet.Connect("127.0.0.1", port);
				// Waits until the device and its streaming switch have arrived before any value is
				// read.
				Assert.True(StartTests.Wait(() => client.GetDevice(source.indiDeviceId) != null && client.GetDevice(source.indiDeviceId).GetSwitch("RALVILOR_STREAMING", "RALVILOR_STREAMING_OFF") != null));
				INDIDevice device = client.GetDevice(source.indiDeviceId);
				Assert.Equal(64, device.GetNumber("CCD_FRAME", "WIDTH").value);
				Assert.True(device.GetSwitch("RALVILOR_STREAMING", "RALVILOR_STREAMING_OFF").value);

				// The exposure set through INDI must reach the source itself, which the wait
				// checks.
				client.SendNewValues(source.indiDeviceId, "CCD_EXPOSURE", "Number", new KeyValuePair<string, string>("CCD_EXPOSURE_VALUE", "7"));
				Assert.True(StartTests.Wait(() => source.ExposureTime() == 7));

				List<ImageReceivedEventArgs> images = new List<ImageReceivedEventArgs>();
				INDICamera camera = new INDICamera(source.indiDeviceId, client);
				camera.ImageReceived += (sender, e) => images.Add(e);
				int quietBlobs = 0;
				// This second client never calls EnableBlob, so its count is the control for the
				// check at the end.
				quiet.Updated += (sender, e) => quietBlobs += e.Vector is IBlobVector ? 1 : 0;
				client.EnableBlob(source.indiDeviceId);
				client.SendNewValues(source.indiDeviceId, "RALVILOR_STREAMING", "Switch", new KeyValuePair<string, string>("RALVILOR_STREAMING_ON", "On"));
				Assert.True(StartTests.Wait(() => images.Count >= 2));
				Assert.Equal(".fits", images[0].Format);
				using (FitFile fits = new FitFile(new MemoryStream(images[0].ImageData)))
				{
					fits.ReadHeader();
					Assert.Equal(64, fits.Header.Width);
					Assert.Equal(48, fits.Header.Height);
					// Three samples a pixel: 64 × 48 pixels give 9216 samples.
					Assert.Equal(64 * 48 * 3, fits.ReadIntRGBArray(fits.Header.FrameCount).Length);
				}
				// A client that did not enable BLOBs gets none.
				Assert.Equal(0, quietBlobs);
			}
			finally
			{
				client.Dispose();
				quiet.Dispose();
				MainForm.StopServer();
				source.Dispose();
			}
			// Starting a new listener on the same port would throw if the stopped server still
			// held it.
			Assert.False(MainForm.IsServerRunning());
			// The port is free again.
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			listener.Stop();
		}

		[Fact]
		public void SourceShowsTheSimulatorCamera()
		{
			StartTests.CompilePlugins();
			int port = Frames.FreePort();
			// The -u path carries the port, so each run's server gets its own.
			Process server = Process.Start(new ProcessStartInfo("indiserver", "-u /tmp/indiserver-" + port + " -p " + port + " indi_simulator_ccd") { UseShellExecute = false, RedirectStandardError = true });
			INDIClient client = new INDIClient();
			CaptureSource source = null;
			try
			{
				// Connect is retried inside the wait because the new server may not be listening
				// yet.
				Assert.True(StartTests.Wait(() =>
				{
					client.Connect("127.0.0.1", port);
					return client.Connected;
				}));
				Assert.True(StartTests.Wait(() => client.GetDevice("CCD Simulator") != null));
				// The cast to object makes the call bind to the constructor overload taking an
				// object.
				source = new CaptureSource((object)client, 0, "CCD Simulator");
				Assert.Equal(CameraStates.Indi, source.sourceKind);
				// Allows 30 seconds, beyond the default 20, for the simulator's first frames.
				Assert.True(StartTests.Wait(() => source.FrameIndex() > 0, 30));
				Assert.Equal(1280, source.Width());
				Assert.Equal(1024, source.Height());
				Assert.Equal(1280, source.FullWidth());

				// Binned frames keep the frame's size on the sensor.
				source.BinX(2);
				source.BinY(2);
				long seen = source.FrameIndex();
				// More than two new frames let those exposed before the change pass; 1280 × 1024
				// binned by 2 gives 640 × 512.
				Assert.True(StartTests.Wait(() => source.FrameIndex() > seen + 2, 30));
				Assert.Equal(640, source.Width());
				Assert.Equal(512, source.Height());
				Assert.Equal("1280", GetProperty(port, "CCD Simulator.CCD_FRAME.WIDTH"));

				source.StartX(16);
				Assert.True(StartTests.Wait(() => GetProperty(port, "CCD Simulator.CCD_FRAME.X") == "16"));
			}
			finally
			{
				if (source != null)
				{
					source.Dispose();
				}
				client.Dispose();
				server.Kill();
			}
		}

		[Fact]
		public void FailedConnectionLeavesTheClientDisconnected()
		{
			INDIClient client = new INDIClient();
			// Nothing listens on a port just reported free.
			client.Connect("127.0.0.1", Frames.FreePort());
			Assert.False(client.Connected);
			client.Connect("", 0);
			Assert.False(client.Connected);
		}

		/// <summary>
		/// Reads one value with indi_getprop, an INDI client of Debian's indi-bin.
		/// </summary>
		private static string GetProperty(int port, string name)
		{
			Process getprop = Process.Start(new ProcessStartInfo("indi_getprop", "-h 127.0.0.1 -p " + port + " -t 2 \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string output = getprop.StandardOutput.ReadToEnd();
			getprop.WaitForExit();
			// Returns the text after "name=" on the first matching output line, or null when none
			// matches.
			return output.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith(name + "=")).Select(line => line.Substring(name.Length + 1)).FirstOrDefault();
		}
	}
}
