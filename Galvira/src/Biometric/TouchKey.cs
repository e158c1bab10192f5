namespace Galvira.Biometric
{
	/// <summary>Unlocking with the fingerprint sensor (Touch ID); the platform sets its implementation at start.</summary>
	public abstract class TouchKey
	{
		public static TouchKey Singleton { get; private set; }

		public static void SetTouchKeyImpl(TouchKey aImpl)
		{
			Singleton = aImpl;
		}

		/// <summary>A sensor is there to unlock with.</summary>
		public abstract bool IsAvailable { get; }
	}
}
