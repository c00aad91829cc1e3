/*
 * Launcher and splash activity that also receives XHTML documents that are viewed or shared. On
 * each resume it starts MainActivity. It then copies any incoming document's bytes into
 * tempSdoc.xml in the Personal folder and saves the document's last path segment under the
 * FileNameOpened setting. NoHistory drops it from the back stack once left, and back presses are
 * ignored while it shows.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Support.V4.Content;
using Plugin.Settings;
using Xamarin.Forms.Platform.Android;

namespace sDocReader.Droid
{
	[Activity(Theme = "@style/MainTheme.Splash", MainLauncher = true, NoHistory = true)]
	[IntentFilter(new[] { Intent.ActionSend, Intent.ActionView },
		Categories = new[] { Android.Content.Intent.CategoryDefault },
		DataMimeType = "application/xhtml+xml")]
	public class SplashActivity : FormsAppCompatActivity
	{
		protected override void OnResume()
		{
			base.OnResume();
			StartActivity(new Intent(Application.Context, typeof(MainActivity)));

			// A viewed (ActionView) or shared (ActionSend, in ExtraStream) document is read below. Any
			// other action just starts MainActivity.
			if (Intent != null)
			{
				if (Intent.Action == Intent.ActionView || Intent.Action == Intent.ActionSend)
				{
					Android.Net.Uri uri = Intent.GetParcelableExtra(Intent.ExtraStream) as Android.Net.Uri;
					// Intent.Data is preferred when set; otherwise the ExtraStream URI is used.
					Android.Net.Uri dataUri = Intent.Data ?? uri;

					var inputStream = ContentResolver.OpenInputStream(dataUri);
					var ms = new MemoryStream();
					inputStream.CopyTo(ms);
					inputStream.Close();

					string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

					string tempPath = System.IO.Path.Combine(documentsPath, "tempSdoc.xml");
					// Each received document overwrites the same file, so only the most recent one
					// is kept.
					System.IO.File.WriteAllBytes(tempPath, ms.ToArray());
					ms.Close();

					// Only the URI's last path segment is stored, not the full URI.
					CrossSettings.Current.AddOrUpdateValue("FileNameOpened", dataUri.LastPathSegment);

				}
			}
		}

		public override void OnBackPressed()
		{
			//Do nothing at this loading screen
		}
	}
}
