// Example plug-in: an AlgorForm subclass that multiplies every sample of the frame by a gain.
// Sources in this folder are copied to ~/RALVILOR/plugins and compiled when the program starts.
using System;
using System.Windows.Forms;
using PluginsPack;

public class Gain : AlgorForm
{
	private int gain = 2;

	public Gain(int hash)
	{
		Hash = hash;
		Text = "Gain";
		AddEnableButton(this, 5, "Applies the gain to every frame");
		AddLabel(this, "Gain", 38);
		AddTrackBar(this, "gain", "Multiplies every sample", 1, 16, gain, 38, delegate (object sender, EventArgs e)
		{
			gain = ((TrackBar)sender).Value;
		});
		ClientSize = new System.Drawing.Size(245, 75);
	}

	public override ushort[] Process(ushort[] p, int width, int height)
	{
		for (int i = 0; i < p.Length; i++)
		{
			p[i] = (ushort)Util.clamp(p[i] * (double)gain);
		}
		return p;
	}

	public override void OnPreviewMouseDown(MouseEventArgs e) { }
	public override void OnPreviewMouseMove(MouseEventArgs e) { }
	public override void OnPreviewMouseUp(MouseEventArgs e) { }
	public override void OnPreviewMouseHover(EventArgs e) { }
	public override void OnPreviewMouseLeave(EventArgs e) { }
	public override void dispose() { }
	public override void update() { }
	public override void cleanup() { }
}
