/*
 * Dialog element holding an image file name and a justification, both unchanged from construction,
 * and reporting the image kind through Type; its only evaluated text is the inherited title.
 */
using System;

namespace EvmeDex.Server.Engine {
	public class ImageDialogElement : DialogElement {

		public ImageDialogElement(string name, TextEvaluator titleEvaluator, string imageFile, Justification justification)
			: base(name, titleEvaluator) {
				_imageFile = imageFile;
				_justification = justification;
		}

		public override DialogItemType Type {
			get {
				return DialogItemType.ImageDialogElement;
			}
		}

		public string ImageFile {
			get {
				return _imageFile;
			}
		}

		public Justification Justification {
			get {
				return _justification;
			}
		}

		private string _imageFile;
		private Justification _justification;

	}
}
