/*
 * BoxView that stores a diameter; setting Selected paints it white when true, otherwise the
 * foreground blue constant.
 */
using Xamarin.Forms;

namespace ZennoRa
{
	public class CircleBox : BoxView
	{
		public CircleBox(double diameter)
		{
			Diameter = diameter;
		}

		public double Diameter { get; set; }

		public bool Selected { set => BackgroundColor = value ? Color.White : HelperConstants.ColorForegroundBlue; }

		public Color SelectedColor { get; set; }

		public Color NotSelectedColor { get; set; }
	}
}
