/*
 * A WPF splash window shows an image and a loading status text, both stored in dependency
 * properties that the window binds to itself. The constructor shows an image from an embedded
 * resource. ConfigureSplashScreen then tries to replace it with one downloaded from the configured
 * base endpoint. Each LoadingStatus change is logged once a logger exists.
 */
using Microsoft.Extensions.Logging;
using ServiceStack;
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelnoZa.Client.Packaging
{
	public partial class SplashScreen : Window
	{
		private ILogger logger;

		public static readonly DependencyProperty SplashScreenImageProperty = DependencyProperty.Register(StringDecoder.dg(1068422166), typeof(BitmapFrame), typeof(SplashScreen));

		public static readonly DependencyProperty LoadingStatusProperty = DependencyProperty.Register(StringDecoder.dg(1068422158), typeof(string), typeof(SplashScreen));

		public SplashScreen()
		{
			InitializeComponent();
			LoadEmbeddedImage();
			// Setting the data context to the window itself makes its own properties the binding
			// source.
			DataContext = this;
		}

		private void LoadEmbeddedImage()
		{
			using Stream stream = typeof(SplashScreen).Assembly.GetManifestResourceStream(StringDecoder.dg(1068422178));
			// OnLoad decodes the whole image now, so the bitmap stays usable after the stream is
			// disposed.
			SplashScreenImage = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
		}

		public void ConfigureSplashScreen(ILoggerFactory loggerFactory)
		{
			// The logger is created before the try so the catch block can use it.
			logger = loggerFactory.CreateLogger(StringDecoder.dg(1068422244));
			try
			{
				using HttpWebResponse response = Common.Http.RestApi.client.Get<HttpWebResponse>(Common.AppSettings.BaseEndpointUrl + StringDecoder.dg(1068422299));
				using Stream stream = response.GetResponseStream();
				using MemoryStream memoryStream = new MemoryStream(stream.ReadFully());
				SplashScreenImage = BitmapFrame.Create(memoryStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			}
			catch (Exception ex)
			{
				// The embedded image stays: the splash screen must not stop the program from starting.
				logger.LogWarning(ex, "Could not load the splash screen image; keeping the embedded one.");
			}
		}

		public BitmapFrame SplashScreenImage
		{
			get
			{
				return GetValue(SplashScreenImageProperty) as BitmapFrame;
			}
			set
			{
				SetValue(SplashScreenImageProperty, value);
			}
		}

		public string LoadingStatus
		{
			get
			{
				return GetValue(LoadingStatusProperty) as string;
			}
			set
			{
				// Until ConfigureSplashScreen runs, logger is null and status changes are not
				// logged.
				logger?.LogDebug(StringDecoder.dg(1068422330) + value + StringDecoder.dg(1068422316));
				SetValue(LoadingStatusProperty, value);
			}
		}
	}
}
