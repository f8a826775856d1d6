/*
 * Maps fixed integer ids to the splash screen's names and texts; any id not listed throws
 * ArgumentOutOfRangeException.
 */
using System;

namespace PelnoZa.Client.Packaging
{
	/// <summary>
	/// The strings of the splash screen, by id.
	/// </summary>
	internal static class StringDecoder
	{
		public static string dg(int id)
		{
			return id switch
			{
				1068422158 => "LoadingStatus",
				1068422166 => "SplashScreenImage",
				1068422178 => "PelnoZa.Client.Packaging.SplashScreen.png",
				1068422244 => "SplashScreen",
				1068422299 => "/images/splash.png",
				1068422316 => "\"",
				1068422330 => "Splash screen status: \"",
				_ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
			};
		}
	}
}
