/*
 * Declares an empty AbsoluteLayout subclass with no members of its own.
 */
using Xamarin.Forms;

namespace ZennoRa
{
	public class BooleanControl : AbsoluteLayout
	{
	}
}
