/*
 * Abstract base for link dialog elements. It stores the link display type, style and environment,
 * the button dimensions, an image file and an optional caption evaluator, all fixed at
 * construction, and leaves Type and link-specific data to the script and web link subclasses.
 */
namespace EvmeDex.Server.Engine
{
	public abstract class LinkDialogElement : DialogElement
	{

		public LinkDialogElement(string name, TextEvaluator titleEvaluator, LinkDisplayType linkDisplayType, LinkDisplayStyle linkDisplayStyle,
							LinkDisplayEnvironment linkDisplayEnvironment, int buttonWidth, int buttonHeight, string imageFile, TextEvaluator captionEvaluator)
			: base(name, titleEvaluator)
		{
			_linkDisplayType = linkDisplayType;
			_linkDisplayStyle = linkDisplayStyle;
			_linkDisplayEnvironment = linkDisplayEnvironment;
			// Width and height are stored without a range check, so zero or negative values pass
			// through unchanged.
			_buttonWidth = buttonWidth;
			_buttonHeight = buttonHeight;
			_imageFile = imageFile;
			_captionEvaluator = captionEvaluator;
		}

		public LinkDisplayType LinkDisplayType
		{
			get { return _linkDisplayType; }
		}

		public LinkDisplayStyle LinkDisplayStyle
		{
			get { return _linkDisplayStyle; }
		}

		public LinkDisplayEnvironment LinkDisplayEnvironment
		{
			get { return _linkDisplayEnvironment; }
		}

		public int ButtonWidth
		{
			get { return _buttonWidth; }
		}

		public int ButtonHeight
		{
			get { return _buttonHeight; }
		}

		public string ImageFile
		{
			get { return _imageFile; }
		}

		public string EvaluateCaption()
		{
			// The caption is evaluated anew on each call, and a missing evaluator gives an empty
			// string rather than null.
			return _captionEvaluator == null ? string.Empty : _captionEvaluator.EvaluateText();
		}

		private LinkDisplayType _linkDisplayType;
		private LinkDisplayStyle _linkDisplayStyle;
		private LinkDisplayEnvironment _linkDisplayEnvironment;
		private int _buttonWidth;
		private int _buttonHeight;
		private string _imageFile;
		private TextEvaluator _captionEvaluator;

	}
}
