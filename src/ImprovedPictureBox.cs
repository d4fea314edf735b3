/*
 * Adds an InterpolationMode setting to PictureBox and applies it to the Graphics before the base
 * paint, so both forms can stretch the 96×60 picture with NearestNeighbor and keep hard pixel
 * edges.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KB2PicEditor {
	public class ImprovedPictureBox : PictureBox {
		private InterpolationMode _interpolationMode;
		public InterpolationMode InterpolationMode {
			get {
				return _interpolationMode;
			}
			set {
				_interpolationMode = value;
			}
		}
		
		protected override void OnPaint(PaintEventArgs paintEventArgs) {
			paintEventArgs.Graphics.InterpolationMode = this.InterpolationMode;
			base.OnPaint(paintEventArgs);
		}
	}
}
