/*
 * Exposes CallInit, which runs the toolkit's XCT.Init helper initialization.
 */
using Android.App;
using Android.Content;
using Android.Runtime;

namespace Xamarin.CommunityToolkit.Initializer
{
	internal sealed class XCTInitCaller
	{
		public void CallInit ()
		{
			Xamarin.CommunityToolkit.Helpers.XCT.Init ();
		}
	}
}
