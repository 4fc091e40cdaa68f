namespace CameraCapture
{
	/// <summary>
	/// The kind of a capture source: an ASCOM camera, an INDI camera, a list of files or a SER video.
	/// </summary>
	internal enum CameraStates
	{
		Ascom,
		Indi,
		CaptureMode,
		SerVideo
	}
}
