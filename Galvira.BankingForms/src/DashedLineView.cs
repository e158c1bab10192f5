/*
 * Draws a gray vertical line centred across the view's width, dashed by default, with optional
 * short horizontal caps along the top (hat) and bottom (feet) edges. Each flag's setter marks the
 * whole bounds for redraw, so DrawRect paints the new combination.
 */
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

namespace Galvira.BankingForms
{
	public class DashedLineView : NSView
	{
		#region Data

		private bool	m_fHasHat;
		private bool	m_fHasFeet;
		private bool	m_fHasDash;
		
		#endregion

		#region Constructor
		
		public DashedLineView( CGRect aFrame ) : base(aFrame)
		{
			// The line starts dashed, and both caps start off until their properties are set.
			m_fHasDash = true;
		}

		#endregion

		#region Properties
		public bool HasHat { 
			get { 
				return m_fHasHat;
			} 
			set {
				m_fHasHat = value;
				// Marks the whole view for redraw so the next DrawRect shows the change.
				SetNeedsDisplayInRect(Bounds);
			}
		}
		public bool HasFeet { 
			get { 
				return m_fHasFeet;
			} 
			set {
				m_fHasFeet = value;
				SetNeedsDisplayInRect(Bounds);
			}
		}
		public bool HasDash { 
			get { 
				return m_fHasDash;
			} 
			set {
				m_fHasDash = value;
				SetNeedsDisplayInRect(Bounds);
			}
		}
		#endregion

		#region DrawRect Implementation

		public override void DrawRect( CGRect dirtyRect )
		{
			base.DrawRect( dirtyRect );

			NSGraphicsContext context = NSGraphicsContext.CurrentContext;
			// Restored after drawing, so the colour and path settings set here stay out of other
			// drawing in the same context.
			context.SaveGraphicsState();

			Mac.Color.FromRGBA( 128, 128, 128, 255 ).Set();
			// The caps are 8 wide and centred; for a 20 point wide frame, nCapLeft is 6, so they run
			// from 6 to 14 and the line sits at 10.
			NFloat	nCapLeft = Frame.Width/2 - 4.0f;		
			NSBezierPath bezierPath = new NSBezierPath();
			if( HasFeet )
			{
				// The feet sit at y = 1 so that the 2-point-wide stroke covers 0 to 2 and stays
				// inside the bounds.
				bezierPath.MoveTo( new CGPoint( 0 + nCapLeft, 1 ) );
				bezierPath.LineTo( new CGPoint( 8 + nCapLeft, 1 ) );
				// A dash of 4 on and 0 off makes a solid stroke.
				bezierPath.SetLineDash( new NFloat[] { 4, 0 }, 0 );
				bezierPath.LineWidth = 2;
				bezierPath.Stroke();
			}
			if( HasHat )
			{
				// The hat sits at y = Height - 1, so its 2-point stroke ends at the top edge.
				bezierPath.MoveTo( new CGPoint( 0 + nCapLeft, Bounds.Height - 1 ) );
				bezierPath.LineTo( new CGPoint( 8 + nCapLeft, Bounds.Height - 1 ) );
				bezierPath.SetLineDash( new NFloat[] { 4, 0 }, 0 );
				bezierPath.LineWidth = 2;
				bezierPath.Stroke();
			}
			if( m_fHasDash )
			{
				// The line runs at nCapLeft + 4, which is Frame.Width / 2, the centre of the caps.
				bezierPath.MoveTo( new CGPoint( 4 + nCapLeft, 0 ) );
				bezierPath.LineTo( new CGPoint( 4 + nCapLeft, Bounds.Height ) );
				// The line is drawn as 4 points on and 2 points off.
				bezierPath.SetLineDash( new NFloat[] { 4, 2 }, 0 );
				bezierPath.LineWidth = 2;
				bezierPath.Stroke();
			}
			context.RestoreGraphicsState();
		}

		#endregion
	}
}
