using AppKit;
using Foundation;

namespace Galvira.BankingForms
{
	/// <summary>Shows one image, or, once started, several in turn.</summary>
	public class MultipleImageView : NSImageView
	{
		private const double c_nINTERVAL = 0.5;

		private NSImage[] m_vImages = new NSImage[0];
		private int m_nIndex;
		private NSTimer m_aTimer;

		/// <summary>Shows the first of vImages and stops taking turns.</summary>
		public void SetImages(NSImage[] vImages)
		{
			Stop();
			m_vImages = vImages;
			m_nIndex = 0;
			Image = m_vImages.Length > 0 ? m_vImages[0] : null;
		}

		/// <summary>Shows the images in turn until SetImages, Stop, or the view leaves its window.</summary>
		public void Start()
		{
			Stop();
			if (m_vImages.Length > 1)
			{
				m_aTimer = NSTimer.CreateRepeatingScheduledTimer(c_nINTERVAL, _Tick);
			}
		}

		public void Stop()
		{
			if (m_aTimer != null)
			{
				m_aTimer.Invalidate();
				m_aTimer = null;
			}
		}

		private void _Tick(NSTimer aTimer)
		{
			if (Window == null)
			{
				Stop();
				return;
			}
			m_nIndex = (m_nIndex + 1) % m_vImages.Length;
			Image = m_vImages[m_nIndex];
		}
	}
}
