using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

namespace Galvira.Mac
{
	/// <summary>Images of QR codes.</summary>
	public static class QRCode
	{
		/// <summary>
		/// The QR code of sText (error correction level M, with its quiet zone) as an image of
		/// tSize: black modules on white, rows from the top.
		/// </summary>
		public static NSImage CreateQRImage(string sText, CGSize tSize)
		{
			List<BitArray> vRows;
			using (QRCoder.QRCodeGenerator aGenerator = new QRCoder.QRCodeGenerator())
			using (QRCoder.QRCodeData aData = aGenerator.CreateQrCode(sText, QRCoder.QRCodeGenerator.ECCLevel.M))
			{
				vRows = aData.ModuleMatrix;
			}
			int nWidth = (int)tSize.Width;
			int nHeight = (int)tSize.Height;
			NFloat nModuleWidth = (NFloat)nWidth / vRows.Count;
			NFloat nModuleHeight = (NFloat)nHeight / vRows.Count;
			using (CGBitmapContext aContext = new CGBitmapContext(null, nWidth, nHeight, 8, 4 * nWidth, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast))
			{
				aContext.SetFillColor(new NFloat[] { 1, 1, 1, 1 });
				aContext.FillRect(new CGRect(0, 0, nWidth, nHeight));
				aContext.SetFillColor(new NFloat[] { 0, 0, 0, 1 });
				for (int y = 0; y < vRows.Count; y++)
				{
					for (int x = 0; x < vRows[y].Length; x++)
					{
						if (vRows[y][x])
						{
							aContext.FillRect(new CGRect(x * nModuleWidth, y * nModuleHeight, nModuleWidth, nModuleHeight));
						}
					}
				}
				return new NSImage(aContext.ToImage(), tSize);
			}
		}
	}
}
