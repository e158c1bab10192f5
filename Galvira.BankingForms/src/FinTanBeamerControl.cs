/*
 * Renders a five-bar flicker pattern that steps through the nibbles of a transmission block built
 * from a FinChallengeHHDUC. Setting ChallengeHHDUC prefixes the block with 0x00 and 0xFF and
 * resets the step. Start schedules a repeating NSTimer whose ticks advance the step, rebuild the
 * cached CGImage from the current pattern and request a redraw. DrawRect only draws that cached
 * image, so nothing appears until a tick has run. Stop, Interval and ChallengeHHDUC all tear the
 * timer down, and the last two restart it only if it was running.
 */
using System;
using CoreGraphics;
using AppKit;
using System.Collections;
using Galvira.FinTS;
using Foundation;

namespace Galvira.BankingForms
{
	public class FinTanBeamerControl: NSView
	{
		private FinChallengeHHDUC	m_aChallengeHHDUC;
		private byte[]				m_vbTransmissionBlock;
		/// <summary>
		/// Counts half-nibbles: bit 0 drives the clock bar, step &gt;&gt; 1 is the nibble index and
		/// step &gt;&gt; 2 the byte index, so each nibble stays on screen for two ticks while the
		/// clock toggles.
		/// </summary>
		private int					m_nTransmissionStep;

		private NSTimer					m_aTimer;
		private CGImage					m_aImage;
		private static readonly nfloat[]	g_vBlackBackground = new nfloat[] {0, 0, 0, 255};
		private static readonly nfloat[]	g_vWhiteBar = new nfloat[] {255, 255, 255, 255};
		private static readonly nfloat[]	g_vMarkerColor = new nfloat[] {64 / 255f, 96 / 255f, 128 / 255f, 1};

		private int m_nInterval;

		public FinTanBeamerControl() : base()
		{
			m_nInterval = 50;
		}

		protected override void Dispose(bool fDisposing)
		{
			Stop();
			_DisposePaintBuffer();
			base.Dispose(fDisposing);
		}

		public void Start()
		{
			Stop();
			m_aTimer = NSTimer.CreateRepeatingScheduledTimer(new TimeSpan(0, 0, 0, 0, m_nInterval), new Action<NSTimer>(Timer_Tick));
			// ModalPanel mode keeps the timer ticking while a modal panel or sheet is running the
			// loop.
			NSRunLoop.Current.AddTimer(m_aTimer, NSRunLoopMode.ModalPanel);
			// Fire runs one tick at once rather than after the first interval; after a fresh
			// challenge this moves the step from 2 to 3.
			m_aTimer.Fire();
		}

		public void Stop()
		{
			if (m_aTimer != null)
			{
				m_aTimer.Invalidate();
				m_aTimer.Dispose();
				m_aTimer = null;
			}
		}

		public bool IsRunning
		{
			get
			{
				return (m_aTimer != null);
			}
		}

		public int Interval
		{
			get
			{
				return m_nInterval;
			}
			set
			{
				// Assigning the same value does nothing; otherwise the timer is rebuilt with the
				// new period, but only if it was running.
				if (value != m_nInterval)
				{
					bool fWasRunning = IsRunning;
					Stop();
					m_nInterval = value;
					if (fWasRunning)
					{
						Start();
					}
				}
			}
		}

		public FinChallengeHHDUC ChallengeHHDUC
		{
			get
			{
				return m_aChallengeHHDUC;
			}
			set
			{
				bool fWasRunning = IsRunning;
				Stop();
				m_vbTransmissionBlock = null;
				m_nTransmissionStep = 0;
				m_aChallengeHHDUC = value;
				if (m_aChallengeHHDUC != null)
				{
					byte[] vbData = m_aChallengeHHDUC.CreateTransmissionBlock();
					if (vbData != null)
					{
						// The block is prefixed with 0x00 and 0xFF. Steps begin at 2, which is the
						// high nibble of the 0x00 byte.
						m_vbTransmissionBlock = new byte[2 + vbData.Length];
						m_vbTransmissionBlock[0] = 0x00;
						m_vbTransmissionBlock[1] = 0xff;
						System.Buffer.BlockCopy(vbData, 0, m_vbTransmissionBlock, 2, vbData.Length);
						m_nTransmissionStep = 2;
						if (fWasRunning)
						{
							Start();
						}
					}
				}
				// The old image showed the previous block; dropping it makes DrawRect draw nothing
				// until the next tick.
				_DisposePaintBuffer();
				SetNeedsDisplayInRect(Bounds);
			}
		}

		public override void DrawRect (CGRect dirtyRect)
		{
			base.DrawRect(dirtyRect);
			if (m_aImage != null)
			{
				using (CGContext context = NSGraphicsContext.CurrentContext.GraphicsPort)
				{
					context.DrawImage(Bounds, m_aImage);
				}
			}
		}

		private void Timer_Tick(NSTimer aTimer)
		{
			m_nTransmissionStep += 1;
			// Wraps when the byte index passes the end. Example: a 5-byte block (prefix plus 3
			// data bytes) shows steps 2 to 19, and step 20 gives 20 / 4 = 5, so it resets to 2.
			if (m_nTransmissionStep / 4 >= m_vbTransmissionBlock.Length)
			{
				m_nTransmissionStep = 2;
			}
			_UpdatePaintBuffer();
			SetNeedsDisplayInRect(Bounds);
		}

		private BitArray _GetCurrentPattern()
		{
			BitArray vPattern = new BitArray(5);

			if (m_vbTransmissionBlock != null)
			{
				int nBit = m_nTransmissionStep;
				// The clock bar is lit on even steps, so it flips on every tick.
				vPattern.Set(0, (nBit & 0x01) == 0);
				nBit >>= 1;
				byte nNibbles = m_vbTransmissionBlock[nBit / 2];
				// Odd nibble indexes take the high nibble, so each byte shows its low nibble and
				// then its high one. Step 2 (nibble 1) is the high nibble of byte 0, and step 4 is
				// the low nibble of byte 1.
				if ((nBit & 0x01) != 0)
				{
					nNibbles >>= 4;
				}
				vPattern.Set(1, (nNibbles & 0x01) != 0);
				vPattern.Set(2, (nNibbles & 0x02) != 0);
				vPattern.Set(3, (nNibbles & 0x04) != 0);
				vPattern.Set(4, (nNibbles & 0x08) != 0);
			}
			return vPattern;
		}

		private void _UpdatePaintBuffer()
		{
			_DisposePaintBuffer();
			CGRect tBounds = this.Bounds;
			int nWidth = (int)tBounds.Width;
			int nHeight = (int)tBounds.Height;
			int nBitsPerComponent = 8;
			int nRowSize = 4 * nWidth;
			using (CGBitmapContext aContext = new CGBitmapContext(null, nWidth, nHeight, nBitsPerComponent, nRowSize, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.NoneSkipLast))
			{
				_PaintFlickerImage(aContext, _GetCurrentPattern());
				m_aImage = aContext.ToImage();
			}
		}

		private void _DisposePaintBuffer()
		{
			if (m_aImage != null)
			{
				m_aImage.Dispose();
				m_aImage = null;
			}
		}

		public override bool IsFlipped
		{
			get
			{
				return true;
			}
		}

		private void _PaintFlickerImage(CGContext aContext, BitArray vPattern)
		{
			CGRect tBounds = this.Bounds;
			int nWidth = (int)tBounds.Width;
			int nHeight = (int)tBounds.Height;
			aContext.SetFillColor(g_vBlackBackground);
			aContext.FillRect(tBounds);
			int nMargin = 8;
			int nInnerWidth = nWidth - 2 * nMargin;
			int nInnerHeight = nHeight - 2 * nMargin;
			// The 10.5 factors cancel, leaving one fifth of the inner width per slot; a width of
			// 216 gives 200 inner and 40-pixel slots.
			float fBlockWidth = nInnerWidth * 10.5f / (5 * 10.5f); 
			float fRectHeight = nInnerHeight;
			float fX = nMargin;
			aContext.SetFillColor(g_vWhiteBar);
			for (int nIndex = 0; nIndex < vPattern.Length; nIndex += 1)
			{
				if (vPattern[nIndex])
				{
					CGRect tRect = CGRect.Empty;
					// A lit bar fills the middle 75% of its slot: with 40-pixel slots, bar 0
					// starts at ceil(8 + 5) = 13 and is 30 wide.
					tRect = new CGRect(Math.Ceiling(fX + 0.125f * fBlockWidth), nMargin, Math.Ceiling(fBlockWidth * 0.75f), fRectHeight);
					_FillRoundedRect(aContext, tRect, 4);
				}
				fX += fBlockWidth;
			}
			// Triangles centred over the first and last slots; with 40-pixel slots the left one is
			// (22,0), (33,0), (27,6), and the right one starts at 8 + round(174) = 182.
			int nLeftMarkerX = nMargin + (int)Math.Round(fBlockWidth / 2.0f - 6.0f);
			int nRightMarkerX = nMargin + (int)Math.Round(4.0f * fBlockWidth + fBlockWidth / 2.0f - 6.0f);
			CGPoint[] vLeftMarker = new CGPoint[] { _Transform(nLeftMarkerX, 0), _Transform(nLeftMarkerX + 23 - 12, 0), _Transform(nLeftMarkerX + 5, 6) };
			CGPoint[] vRightMarker = new CGPoint[] { _Transform(nRightMarkerX, 0), _Transform(nRightMarkerX + 23 - 12, 0), _Transform(nRightMarkerX + 5, 6) };
			aContext.SetFillColor(g_vMarkerColor);
			_FillPolygon(aContext, vLeftMarker);
			_FillPolygon(aContext, vRightMarker);
		}

		private CGPoint _Transform(int x, int y)
		{
			return new CGPoint((float)x, (float)y);
		}

		private static void _FillPolygon(CGContext aContext, CGPoint[] vPoints)
		{
			aContext.BeginPath();
			int nCount = vPoints.Length;
			for (int n = 0; n != nCount; n++)
			{
				CGPoint tPoint = vPoints[n];
				if (n == 0)
				{
					aContext.MoveTo(tPoint.X, tPoint.Y);
				}
				else
				{
					aContext.AddLineToPoint(tPoint.X, tPoint.Y);
				}
			}
			aContext.ClosePath();
			aContext.FillPath();
		}

		private static void _FillRoundedRect(CGContext aContext, CGRect tRect, int nRadius)
		{
			aContext.FillRect(tRect);
		}
	}
}
