using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// The application: its start creates the engine for the page's template, loads the sprites and then shows
	/// the root interview.
	/// </summary>
	public partial class App : Application
	{
		#region Constructor

		public App()
		{
			Startup += Application_Startup;
			InitializeComponent();
		}

		#endregion

		#region Startup

		/// <summary>
		/// Reads the page's InitParams: RootTemplateName and RootAssemblyName, and the optional
		/// TemplateDownloadPath, UserStylesPath and SystemStylesPath.
		/// </summary>
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			IDictionary<string, string> initParams = e.InitParams;
			string templateDownloadPath, userStylesPath, systemStylesPath;
			initParams.TryGetValue("TemplateDownloadPath", out templateDownloadPath);
			initParams.TryGetValue("UserStylesPath", out userStylesPath);
			initParams.TryGetValue("SystemStylesPath", out systemStylesPath);

			Engine.Engine engine = new Engine.Engine(templateDownloadPath, initParams["RootTemplateName"], initParams["RootAssemblyName"]);
			// Navigation goes on only when the page's side continues it.
			engine.PreNavigateJSAPI += (s, args) => args.Continue();
			SpriteCache.Initialize(userStylesPath, systemStylesPath, ReadImageDefinitions(), () =>
			{
				Application.Current.RootVisual = new InterviewPage(engine);
				// There are no initial answers to load, so the interview starts.
				engine.AnswerLoadingComplete();
			});
		}

		/// <summary>
		/// Reads sprites.txt at the root of the package: a header line, then one line per image with
		/// c x y w h sn sd separated by single spaces.
		/// </summary>
		private static IEnumerable<ImageDefinition> ReadImageDefinitions()
		{
			List<ImageDefinition> imageDefinitions = new List<ImageDefinition>();
			using (StreamReader reader = new StreamReader(Application.GetResourceStream(new Uri("sprites.txt", UriKind.Relative)).Stream))
			{
				reader.ReadLine();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] f = line.Split(' ');
					imageDefinitions.Add(new ImageDefinition() { c = f[0], x = int.Parse(f[1]), y = int.Parse(f[2]), w = int.Parse(f[3]), h = int.Parse(f[4]), sn = bool.Parse(f[5]), sd = bool.Parse(f[6]) });
				}
			}
			return imageDefinitions;
		}

		#endregion
	}
}
