namespace Galvira.VisionML
{
	/// <summary>Takes photos with the camera (of invoices, QR codes); the platform sets its implementation at start.</summary>
	public abstract class PhotoGrabber
	{
		public static PhotoGrabber Singleton { get; set; }

		/// <summary>A camera is there to take photos with.</summary>
		public abstract bool HasCamera { get; }
	}

	/// <summary>Reads QR codes from camera pictures; the platform sets its implementation at start.</summary>
	public abstract class QRService
	{
		public static QRService Singleton { get; private set; }

		public static void SetQRService(QRService aService)
		{
			Singleton = aService;
		}

		/// <summary>A camera is there to read QR codes with.</summary>
		public abstract bool HasCamera { get; }
	}
}
