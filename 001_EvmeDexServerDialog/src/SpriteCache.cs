/*
 * Builds images by cutting named rectangles out of four sprite sheets: user and system, each in a
 * normal and a disabled variant. Initialize loads the sheets from resources packaged with the
 * application, or downloads them when the system normal sheet is not packaged, and then calls the
 * completion action. GetImage throws until all four sheets are set. It then copies a sprite's
 * pixels from the sheet its definition selects and caches the result per name and state. All of
 * this state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Net;

namespace EvmeDex.Server.Dialog
{
	public static class SpriteCache
	{
		/// <summary>
		/// Holds cut-out images keyed as "name:State", e.g. "save:Enabled", filled lazily by
		/// GetImage.
		/// </summary>
		static Dictionary<String, ImageSource> s_spriteDict;
		static Dictionary<String, ImageDefinition> s_imageDefinitionDict;

		/// <summary>
		/// User sheets; each one falls back to the matching system sheet when its own image is
		/// absent.
		/// </summary>
		static WriteableBitmap s_spriteBitmap;
		static WriteableBitmap s_spriteBitmapGray;
		static WriteableBitmap s_spriteSystemBitmap;
		static WriteableBitmap s_spriteSystemBitmapGray;

		/// <summary>
		/// Relative defaults, used when no stylesheet path is given or the derived download fails.
		/// </summary>
		static readonly String s_defaultNormalSpritePath = "../stylesheets/hdsuser-normal.png";
		static readonly String s_defaultDisabledSpritePath = "../stylesheets/hdsuser-disabled.png";
		static readonly String s_defaultSystemNormalSpritePath = "../stylesheets/hdssystem-normal.png";
		static readonly String s_defaultSystemDisabledSpritePath = "../stylesheets/hdssystem-disabled.png";

		//Initialize must be called once before anything can use the cache
		public static void Initialize(String userStylesPath, String systemStylesPath, IEnumerable<ImageDefinition> imageDefinitions, Action initializeCompleteAction)
		{
			if (initializeCompleteAction == null)
			{
				throw new ArgumentNullException("initializeCompleteAction");
			}
			s_spriteDict = new Dictionary<string, ImageSource>();
			// Definitions are keyed by c, the same name GetImage is called with. A null or
			// duplicate c makes ToDictionary throw before any sheet is loaded.
			s_imageDefinitionDict = imageDefinitions.ToDictionary(id => id.c);

			// Whether the system normal sheet is packaged decides the whole path. If it is, the
			// disabled system sheet is required and the user sheets are optional; if it is not,
			// all four sheets are downloaded.
			var systemPngStreamResourceInfo = Application.GetResourceStream(new Uri("hdssystem-normal.png", UriKind.Relative));
			if (systemPngStreamResourceInfo != null)
			{
				//The XAP includes sprite images.
				s_spriteSystemBitmap = new WriteableBitmap(0, 0);
				s_spriteSystemBitmap.SetSource(systemPngStreamResourceInfo.Stream);

				systemPngStreamResourceInfo = Application.GetResourceStream(new Uri("hdssystem-disabled.png", UriKind.Relative));
				if (systemPngStreamResourceInfo == null)
				{
					throw new Exception("The XAP file is missing the sprite image file 'hdssystem-disabled.png'");
				}
				s_spriteSystemBitmapGray = new WriteableBitmap(0, 0);
				s_spriteSystemBitmapGray.SetSource(systemPngStreamResourceInfo.Stream);

				var userPngStreamResourceInfo = Application.GetResourceStream(new Uri("hdsuser-normal.png", UriKind.Relative));
				if (userPngStreamResourceInfo != null)
				{
					s_spriteBitmap = new WriteableBitmap(0, 0);
					s_spriteBitmap.SetSource(userPngStreamResourceInfo.Stream);
				}
				else
				{
					s_spriteBitmap = s_spriteSystemBitmap;
				}

				userPngStreamResourceInfo = Application.GetResourceStream(new Uri("hdsuser-disabled.png", UriKind.Relative));
				if (userPngStreamResourceInfo != null)
				{
					s_spriteBitmapGray = new WriteableBitmap(0, 0);
					s_spriteBitmapGray.SetSource(userPngStreamResourceInfo.Stream);
				}
				else
				{
					s_spriteBitmapGray = s_spriteSystemBitmapGray;
				}

				// On this branch the completion action runs synchronously, before Initialize
				// returns.
				initializeCompleteAction();
			}
			else
			{
				//The XAP does not include sprite images. Attempt to download them from the server.
				Task<WriteableBitmap> downloadNormalSpriteTask;
				Task<WriteableBitmap> downloadDisabledSpriteTask;
				Task<WriteableBitmap> downloadSystemNormalSpriteTask;
				Task<WriteableBitmap> downloadSystemDisabledSpriteTask;

				if (!string.IsNullOrEmpty(systemStylesPath) && systemStylesPath.Contains(".css"))
				{
					// Sheet paths are derived from the stylesheet path, e.g. "styles/site.css"
					// becomes "styles/site-normal.png" and "styles/site-disabled.png". The ".css"
					// check is case-sensitive.
					downloadSystemNormalSpriteTask = DownloadImageFileWithFallbackAsTask(systemStylesPath.Replace(".css", "-normal.png"), s_defaultSystemNormalSpritePath);
					downloadSystemDisabledSpriteTask = DownloadImageFileWithFallbackAsTask(systemStylesPath.Replace(".css", "-disabled.png"), s_defaultSystemDisabledSpritePath);
				}
				else
				{
					downloadSystemNormalSpriteTask = DownloadImageFileAsTask(s_defaultSystemNormalSpritePath);
					downloadSystemDisabledSpriteTask = DownloadImageFileAsTask(s_defaultSystemDisabledSpritePath);
				}

				if (!string.IsNullOrEmpty(userStylesPath) && userStylesPath.Contains(".css"))
				{
					// User downloads pass optionalImage. If both the derived and the default path
					// fail, the result is null rather than an error, and the user sheet falls back
					// to the system one below.
					downloadNormalSpriteTask = DownloadImageFileWithFallbackAsTask(userStylesPath.Replace(".css", "-normal.png"), s_defaultNormalSpritePath, true);
					downloadDisabledSpriteTask = DownloadImageFileWithFallbackAsTask(userStylesPath.Replace(".css", "-disabled.png"), s_defaultDisabledSpritePath, true);
				}
				else
				{
					downloadNormalSpriteTask = DownloadImageFileAsTask(s_defaultNormalSpritePath, true);
					downloadDisabledSpriteTask = DownloadImageFileAsTask(s_defaultDisabledSpritePath, true);
				}

				// Runs the completion action only after all four downloads finish; any failure
				// is thrown on the UI thread instead of calling it.
				SynchronizationContext uiContext = SynchronizationContext.Current;
				Task.Factory.ContinueWhenAll(new Task[] { downloadNormalSpriteTask, downloadDisabledSpriteTask, downloadSystemNormalSpriteTask, downloadSystemDisabledSpriteTask }, (tasks) =>
				{
					// Exception is an AggregateException. Because user downloads are optional and
					// never fault, any fault found here comes from a system sheet task.
					var firstError = tasks.Where(t => t.Exception != null).Select(t => t.Exception).FirstOrDefault();
					if (firstError != null)
					{
						var error = new Exception("Failed to download the sprite images files.", firstError);
						uiContext.Post(state => { throw error; }, null);
						return;
					}
					// Every task finished without fault, so reading Result does not block.
					s_spriteSystemBitmap = downloadSystemNormalSpriteTask.Result;
					s_spriteSystemBitmapGray = downloadSystemDisabledSpriteTask.Result;
					s_spriteBitmap = downloadNormalSpriteTask.Result ?? s_spriteSystemBitmap;
					s_spriteBitmapGray = downloadDisabledSpriteTask.Result ?? s_spriteSystemBitmapGray;
					
					// Unlike the error path, this call is not posted to the captured context; it
					// runs on whichever thread completes the continuation.
					initializeCompleteAction();
				}, TaskContinuationOptions.ExecuteSynchronously);
			}
		}

		static Task<WriteableBitmap> DownloadImageFileAsTask(String imagePath)
		{
			return DownloadImageFileAsTask(imagePath, false);
		}
		/// <summary>
		/// Adapts WebClient's event-based read into a Task. A failed read completes with null when
		/// optionalImage is set and with a wrapped error otherwise; a successful read is decoded
		/// into a new bitmap.
		/// </summary>
		static Task<WriteableBitmap> DownloadImageFileAsTask(String imagePath, bool optionalImage)
		{
			var tcs = new TaskCompletionSource<WriteableBitmap>();
			var wc = new WebClient();
			wc.OpenReadCompleted += delegate(Object s, OpenReadCompletedEventArgs e)
			{
				if (e.Error != null)
				{
					if (optionalImage)
					{
						tcs.SetResult(null);
					}
					else
					{
						tcs.SetException(new Exception(String.Format("Failed to download the sprite image file '{0}'", imagePath), e.Error));
					}
				}
				else
				{
					var bitmap = new WriteableBitmap(0, 0);
					bitmap.SetSource(e.Result);
					tcs.SetResult(bitmap);
				}
			};
			wc.OpenReadAsync(new Uri(imagePath, UriKind.RelativeOrAbsolute));
			return tcs.Task;
		}

		static Task<WriteableBitmap> DownloadImageFileWithFallbackAsTask(String imagePath, String fallbackPath)
		{
			return DownloadImageFileWithFallbackAsTask(imagePath, fallbackPath, false);
		}
		/// <summary>
		/// The first path is always fetched as required, so its failure triggers the fallback.
		/// optionalImage affects only the fallback, whose failure becomes this task's error as an
		/// AggregateException.
		/// </summary>
		static Task<WriteableBitmap> DownloadImageFileWithFallbackAsTask(String imagePath, String fallbackPath, bool optionalImage)
		{
			var tcs = new TaskCompletionSource<WriteableBitmap>();
			var downloadImageTask = DownloadImageFileAsTask(imagePath);
			// ContinueWhenAll over a single task acts as a continuation that runs whether the
			// download faulted or not.
			Task.Factory.ContinueWhenAll(new[] { downloadImageTask }, t1 =>
			{
				if (downloadImageTask.Exception != null)
				{
					var downloadFallbackTask = DownloadImageFileAsTask(fallbackPath, optionalImage);
					Task.Factory.ContinueWhenAll(new[] { downloadFallbackTask }, t2 =>
					{
						if (downloadFallbackTask.Exception != null)
							tcs.SetException(downloadFallbackTask.Exception);
						else
							tcs.SetResult(downloadFallbackTask.Result);
					}, TaskContinuationOptions.ExecuteSynchronously);
				}
				else
					tcs.SetResult(downloadImageTask.Result);
			}, TaskContinuationOptions.ExecuteSynchronously);
			return tcs.Task;
		}

		public static ImageSource GetImage(String imageName, ImageState imageState)
		{
			if (s_spriteBitmap == null || s_spriteSystemBitmap == null || s_spriteBitmapGray == null || s_spriteSystemBitmapGray == null)
			{
				throw new Exception("The sprite cache has not been initialized.");
			}
			var imageKey = String.Format("{0}:{1}", imageName, imageState.ToString());

			//	attempt to get a previous instance of the image from the cache
			ImageSource cachedImage;
			if (s_spriteDict.TryGetValue(imageKey, out cachedImage))
			{
				return cachedImage;
			}

			//	attempt to extract the image from the sprite sheet
			ImageDefinition imageDefinition;
			if (!s_imageDefinitionDict.TryGetValue(imageName, out imageDefinition))
			{
				throw new Exception(String.Format("No sprite image definition found for the image name '{0}'", imageName));
			}
			// Enabled uses the system normal sheet when sn is set and the user normal sheet
			// otherwise. Any other state picks between the two disabled sheets by sd.
			var spriteSheetBitmap = (imageState == ImageState.Enabled) ?
				(imageDefinition.sn ? s_spriteSystemBitmap : s_spriteBitmap) : (imageDefinition.sd ? s_spriteSystemBitmapGray : s_spriteBitmapGray);
			var newImage = new WriteableBitmap(imageDefinition.w, imageDefinition.h);
			// Offsets are taken as magnitudes, so x = -32 and x = 32 both start reading at column
			// 32.
			var srcX = Math.Abs(imageDefinition.x);
			var srcY = Math.Abs(imageDefinition.y);
			// Pixels outside the sheet read as transparent. For example, with w = 16, srcX = 32
			// and a 40-pixel-wide sheet, columns 8 to 15 of the result stay transparent.
			for (var x = 0; x < imageDefinition.w; x++)
			{
				for (var y = 0; y < imageDefinition.h; y++)
				{
					newImage.SetPixel(x, y, spriteSheetBitmap.GetPixel(srcX + x, srcY + y));
				}
			}

			//	store the image in the cache
			s_spriteDict.Add(imageKey, newImage);

			return newImage;
		}

		/// <summary>
		/// Reads the row-major Pixels array at y * PixelWidth + x and unpacks the value as ARGB. On
		/// a little-endian machine, 0xFF102030 gives A = 0xFF, R = 0x10, G = 0x20 and B = 0x30.
		/// Coordinates off the bitmap yield transparent black.
		/// </summary>
		static Color GetPixel(this WriteableBitmap wbm, int x, int y)
		{
			if (y > wbm.PixelHeight - 1 || x > wbm.PixelWidth - 1)
			{
				return Color.FromArgb(0, 0, 0, 0);
			}
			else if (y < 0 || x < 0)
			{
				return Color.FromArgb(0, 0, 0, 0);
			}
			else
			{
				var bytes = BitConverter.GetBytes(wbm.Pixels[y * wbm.PixelWidth + x]);
				return Color.FromArgb(bytes[3], bytes[2], bytes[1], bytes[0]);
			}
		}

		/// <summary>
		/// Packs the color back into the same ARGB layout that GetPixel reads; writes off the
		/// bitmap are silently ignored.
		/// </summary>
		static void SetPixel(this WriteableBitmap wbm, int x, int y, Color c)
		{
			if (y > wbm.PixelHeight - 1 || x > wbm.PixelWidth - 1)
			{
				return;
			}
			else if (y < 0 || x < 0)
			{
				return;
			}
			else
			{
				wbm.Pixels[y * wbm.PixelWidth + x] = (int)(c.A << 24 | c.R << 16 | c.G << 8 | c.B);
			}
		}
	}
}
