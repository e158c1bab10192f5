// Stand-ins for the Mac's devices, compiled into the program: the Touch ID sensor (LocalAuthentication)
// and the camera (AVFoundation, Vision). This machine has neither, so none is present.

namespace Galvira.Biometric
{
	/// <summary>Touch ID on a Mac: no sensor here.</summary>
	public class TouchKeyImpl : TouchKey
	{
		public override bool IsAvailable => false;
	}
}

namespace Galvira.MacBanking.Vision
{
	/// <summary>Photos from the Mac's camera: no camera here.</summary>
	public class PhotoGrabberImpl : VisionML.PhotoGrabber
	{
		public override bool HasCamera => false;
	}

	/// <summary>QR codes read by the Mac's Vision framework from the camera: no camera here.</summary>
	public class QRRecogImpl : VisionML.QRService
	{
		public override bool HasCamera => false;
	}
}
