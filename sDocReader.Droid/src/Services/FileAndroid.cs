/*
 * Implements the shared file service on Android. WriteFile stores bytes under the given name in
 * the folder from GetLocalFilePath, which defaults to Personal, and returns that path. GetPdfPath
 * builds a URL to the bundled viewer that points at a file's file: URL. OpenFile writes bytes to a
 * temp file and offers it to other apps through a chooser, guessing the type from the name's
 * extension with getMIMEType.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Support.V4.Content;
using Android.Webkit;
using Java.IO;
using Java.Net;
using Core.Services;
using File = Java.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(sDocReader.Droid.Services.FileAndroid))]

namespace sDocReader.Droid.Services
{
	public class FileAndroid : IFileService
	{
		public string GetLocalFilePath(string fileName, System.Environment.SpecialFolder type = System.Environment.SpecialFolder.Personal)
		{
			string path = System.Environment.GetFolderPath(type);

			return System.IO.Path.Combine(path, fileName);
		}

		public string WriteFile(string fileName, byte[] array)
		{
			string path = GetLocalFilePath(fileName);
			System.IO.File.WriteAllBytes(path, array);

			return path;
		}

		public string GetPdfPath(string filePath)
		{
			File file = new Java.IO.File(filePath);
			URL url = file.ToURI().ToURL();

			return $"file:///android_asset/pdfjs/web/viewer.html?file={url}";
		}

		public async Task OpenFile(string fileName, byte[] array)
		{
			// The temp file gets a generated name with this prefix and suffix, so fileName's
			// extension is not kept; the MIME type is passed separately instead.
			File myFile = File.CreateTempFile("sdoc", "reader");
			OutputStream stream = new FileOutputStream(myFile);

			await stream.WriteAsync(array);
			await stream.FlushAsync();
			stream.Close();

			if (myFile.Exists())
			{
				Intent intent = new Intent();
				intent.AddFlags(ActivityFlags.GrantReadUriPermission);
				// NewTask is required because the chooser is started from the application context,
				// not from an Activity.
				intent.AddFlags(ActivityFlags.NewTask);
				intent.SetAction(Intent.ActionView);

				string type = this.getMIMEType(fileName);

				// Other apps get a content URI from the FileProvider with authority
				// <package>.providers.FileProvider, not a raw path; the read grant flag lets the
				// chosen app open it.
				intent.SetDataAndType(FileProvider.GetUriForFile(Android.App.Application.Context, Android.App.Application.Context.PackageName + ".providers.FileProvider", myFile), type);

				Intent chooser = Intent.CreateChooser(intent, "Choose an app");
				// If the chooser can't start, the exception is swallowed and OpenFile just
				// completes.
				try
				{
					Android.App.Application.Context.StartActivity(chooser);
				}
				catch (Exception)
				{

				}
			}
		}

		private string getMIMEType(string file)
		{
			string type = "*/*";
			string fileName = System.IO.Path.GetFileName(file);
			//get the file's extension.
			int dotIndex = fileName.LastIndexOf(".");
			if (dotIndex < 0)
			{
				return type;
			}
			string ending = fileName.Substring(dotIndex + 1, fileName.Length - dotIndex - 1).ToLower();
			if (ending == "")
			{
				return type;
			}
			//In this way, you can find the corresponding MIME type in the system.
			return MimeTypeMap.Singleton.GetMimeTypeFromExtension(ending);
		}
	}

}
