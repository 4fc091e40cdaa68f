/*
 * Checks that compiled plug-ins attach to each capture source. A broken plug-in file raises an
 * error box while sources still open. The example Gain plug-in gets its own form per source,
 * changes frames only when enabled and redraws the preview on each toggle.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CameraCapture;
using PluginsPack;
using Xunit;

namespace Tests
{
	public class PluginTests
	{
		[Fact]
		public void PluginErrorsAreShownAndSourcesStillWork()
		{
			StartTests.CompilePlugins();
			string folder = Frames.Folder();
			// Invalid C# in the folder makes compilation fail.
			File.WriteAllText(Path.Combine(folder, "Broken.cs"), "public class Broken : PluginsPack.AlgorForm { int x = ; }");
			try
			{
				Assert.Equal("Error evaluating plugins", StartTests.BoxShownBy(() => Util.InitCompiler(folder + "/"), "Error evaluating plugins", "Errors evaluating plugins"));
				CaptureSource source = Frames.Open(Frames.StarFiles(Frames.Folder(), 1));
				Assert.Equal(64, source.Width());
				source.Dispose();
			}
			finally
			{
				// Forced past the compiled flag, the shipped folder is compiled again for the
				// tests that follow.
				StartTests.CompilePlugins(true);
			}
		}

		[Fact]
		public void ExamplePluginProcessesEachSessionsFrames()
		{
			// A star on a dark sky, and one grey pixel that the stretch keeps below white.
			ushort[] grey = Frames.Star(64, 48, 20, 20);
			grey[0] = grey[1] = grey[2] = 20000;
			CaptureSource first = Frames.Open(new Collection<string> { Frames.WriteFits(Path.Combine(Frames.Folder(), "grey.fits"), grey, 64, 48) });
			CaptureSource second = Frames.Open(Frames.StarFiles(Frames.Folder(), 1));
			try
			{
				ToolStripMenuItem menu = first.preview.Controls.OfType<MenuStrip>().Single().Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Plugins");
				Assert.Equal("Gain", menu.DropDownItems[0].Text);
				AlgorForm gain = first.preview.Controls.OfType<AlgorForm>().Single();
				// Each source builds its own plug-in form, so enabling one leaves the other off.
				Assert.NotSame(gain, second.preview.Controls.OfType<AlgorForm>().Single());
				ushort[] frame = { 100, 200, 40000 };
				// Disabled, the frame passes unchanged.
				Assert.Equal(frame, first.RunPlugins(frame, this));
				CheckBox enable = gain.Controls.OfType<CheckBox>().Single(box => box.Name == "enable");
				ushort[] shown = Frames.Shown(first);
				enable.Checked = true;
				// The gain doubles each sample and clamps: 40000 × 2 = 80000 becomes 65535.
				Assert.Equal(new ushort[] { 200, 400, 65535 }, first.RunPlugins(frame, this));
				// The input array is left as it was; the result is a separate array.
				Assert.Equal(new ushort[] { 100, 200, 40000 }, frame);
				// Each press shows the frame again, as the box says.
				Assert.NotEqual(shown, Frames.Shown(first));
				enable.Checked = false;
				Assert.Equal(shown, Frames.Shown(first));
				// The other session's plug-in stays off.
				Assert.Equal(frame, second.RunPlugins(frame, this));
			}
			finally
			{
				first.Dispose();
				second.Dispose();
			}
		}
	}
}
