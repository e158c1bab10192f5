// Stand-in for Apple's CoreGraphics (macOS only): geometry values, colours, and bitmap contexts
// that fill rectangles into a pixel buffer. Paths are recorded, not rasterised.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CoreGraphics
{
	public struct CGPoint
	{
		public NFloat X;
		public NFloat Y;

		public CGPoint(NFloat x, NFloat y)
		{
			X = x;
			Y = y;
		}

		public static readonly CGPoint Empty = new CGPoint(0, 0);

		public override string ToString() => $"{{{X}, {Y}}}";
	}

	public struct CGSize
	{
		public NFloat Width;
		public NFloat Height;

		public CGSize(NFloat nWidth, NFloat nHeight)
		{
			Width = nWidth;
			Height = nHeight;
		}

		public static readonly CGSize Empty = new CGSize(0, 0);

		public override string ToString() => $"{{{Width}, {Height}}}";
	}

	public struct CGRect
	{
		public CGPoint Location;
		public CGSize Size;

		public CGRect(CGPoint tLocation, CGSize tSize)
		{
			Location = tLocation;
			Size = tSize;
		}

		public CGRect(NFloat x, NFloat y, NFloat nWidth, NFloat nHeight) : this(new CGPoint(x, y), new CGSize(nWidth, nHeight))
		{
		}

		public CGRect(double x, double y, double nWidth, double nHeight) : this((NFloat)x, (NFloat)y, (NFloat)nWidth, (NFloat)nHeight)
		{
		}

		public static readonly CGRect Empty = new CGRect(0, 0, 0, 0);

		public NFloat X { get => Location.X; set => Location.X = value; }
		public NFloat Y { get => Location.Y; set => Location.Y = value; }
		public NFloat Width { get => Size.Width; set => Size.Width = value; }
		public NFloat Height { get => Size.Height; set => Size.Height = value; }
		public NFloat Left => X;
		public NFloat Right => X + Width;
		public NFloat Bottom => Y + Height;

		public bool Contains(CGPoint tPoint)
		{
			return tPoint.X >= X && tPoint.X < Right && tPoint.Y >= Y && tPoint.Y < Bottom;
		}

		public static implicit operator CGRect(System.Drawing.RectangleF tRect)
		{
			return new CGRect(tRect.X, tRect.Y, tRect.Width, tRect.Height);
		}

		public override string ToString() => $"{{{Location}, {Size}}}";
	}

	/// <summary>An RGBA colour with components from 0 to 1.</summary>
	public class CGColor : IDisposable
	{
		public CGColor(NFloat r, NFloat g, NFloat b, NFloat a)
		{
			Components = new NFloat[] { r, g, b, a };
		}

		public NFloat[] Components { get; }

		public override string ToString() => "{" + string.Join(", ", Components) + "}";

		public void Dispose()
		{
		}
	}

	public class CGColorSpace : IDisposable
	{
		public static CGColorSpace CreateDeviceRGB() => new CGColorSpace();

		public void Dispose()
		{
		}
	}

	public enum CGImageAlphaInfo
	{
		PremultipliedLast = 1,
		NoneSkipLast = 5,
	}

	/// <summary>A bitmap of RGBA pixels, rows from the top.</summary>
	public class CGImage : IDisposable
	{
		internal CGImage(int nWidth, int nHeight, byte[] vbPixels)
		{
			Width = nWidth;
			Height = nHeight;
			Pixels = vbPixels;
		}

		public int Width { get; }
		public int Height { get; }
		public byte[] Pixels { get; }

		public void Dispose()
		{
		}
	}

	/// <summary>A drawing context; the stand-in keeps the current fill colour and the path it is given.</summary>
	public class CGContext : IDisposable
	{
		protected NFloat[] m_vFillColor = new NFloat[] { 0, 0, 0, 1 };
		readonly List<CGPoint> m_vPath = new List<CGPoint>();

		public void SetFillColor(NFloat[] vComponents)
		{
			m_vFillColor = vComponents;
		}

		public void SetFillColor(CGColor aColor)
		{
			m_vFillColor = aColor.Components;
		}

		public virtual void FillRect(CGRect tRect)
		{
		}

		public virtual void DrawImage(CGRect tRect, CGImage aImage)
		{
		}

		public void BeginPath() => m_vPath.Clear();
		public void MoveTo(NFloat x, NFloat y) => m_vPath.Add(new CGPoint(x, y));
		public void AddLineToPoint(NFloat x, NFloat y) => m_vPath.Add(new CGPoint(x, y));
		public void ClosePath()
		{
		}
		/// <summary>
		/// Unlike CoreGraphics, which fills the recorded path with the fill colour, FillPath here
		/// only discards the points, so no pixels change.
		/// </summary>
		public void FillPath() => m_vPath.Clear();

		public void Dispose()
		{
		}
	}

	/// <summary>A context over a pixel buffer: FillRect and DrawImage write its pixels.</summary>
	public class CGBitmapContext : CGContext
	{
		readonly int m_nWidth;
		readonly int m_nHeight;
		readonly byte[] m_vbPixels;

		/// <summary>
		/// The bits per component, bytes per row, colour space and alpha info are ignored: the
		/// buffer is always read as tightly packed 4-byte pixels, rows from the top, whereas
		/// CoreGraphics honours nBytesPerRow and puts the origin at the bottom-left.
		/// </summary>
		public CGBitmapContext(byte[] vbData, int nWidth, int nHeight, int nBitsPerComponent, int nBytesPerRow, CGColorSpace aColorSpace, CGImageAlphaInfo nAlphaInfo)
		{
			m_nWidth = nWidth;
			m_nHeight = nHeight;
			m_vbPixels = vbData ?? new byte[Math.Max(0, nHeight) * Math.Max(0, nWidth) * 4];
		}

		/// <summary>
		/// The fill colour overwrites pixels outright, with no source-over blending and no
		/// premultiplying by alpha as a real bitmap context applies.
		/// </summary>
		public override void FillRect(CGRect tRect)
		{
			byte[] vbColor = new byte[4];
			for (int n = 0; n < 4; n++)
			{
				// Components are clamped to 0..1 as CoreGraphics does.
				vbColor[n] = (byte)(Math.Clamp((double)m_vFillColor[n], 0, 1) * 255);
			}
			_Fill(tRect, (x, y) => vbColor);
		}

		public override void DrawImage(CGRect tRect, CGImage aImage)
		{
			_Fill(tRect, (x, y) =>
			{
				int nX = (int)((x - tRect.X) * aImage.Width / tRect.Width);
				int nY = (int)((y - tRect.Y) * aImage.Height / tRect.Height);
				return new ReadOnlySpan<byte>(aImage.Pixels, (nY * aImage.Width + nX) * 4, 4).ToArray();
			});
		}

		void _Fill(CGRect tRect, Func<int, int, byte[]> fnPixel)
		{
			int nX0 = Math.Max(0, (int)tRect.X), nX1 = Math.Min(m_nWidth, (int)Math.Ceiling((double)tRect.Right));
			int nY0 = Math.Max(0, (int)tRect.Y), nY1 = Math.Min(m_nHeight, (int)Math.Ceiling((double)tRect.Bottom));
			for (int y = nY0; y < nY1; y++)
			{
				for (int x = nX0; x < nX1; x++)
				{
					fnPixel(x, y).CopyTo(m_vbPixels, (y * m_nWidth + x) * 4);
				}
			}
		}

		public CGImage ToImage()
		{
			return new CGImage(m_nWidth, m_nHeight, (byte[])m_vbPixels.Clone());
		}
	}
}
