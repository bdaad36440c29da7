/*
 * Describes a resource by its type and display location, with optional text from a TextEvaluator
 * and an optional URL. Missing parts are read back as empty strings rather than null. IsDynamic
 * reports whether the text comes from a DynamicTextEvaluator.
 */
namespace EvmeDex.Server.Engine
{
    public class Resource
    {
        private ResourceType _resourceType;
        private ResourceLocation _resourceLocation;
        private TextEvaluator _textEvaluator;
        private string _url;

        public Resource(ResourceType resourceType, ResourceLocation resourceLocation, TextEvaluator textEvaluator, string url)
        {
            _resourceType = resourceType;
            _resourceLocation = resourceLocation;
            _textEvaluator = textEvaluator;
            _url = url;
        }

        public ResourceType ResourceType
        {
            get
            {
                return _resourceType;
            }
        }

        public ResourceLocation ResourceLocation
        {
            get
            {
                return _resourceLocation;
            }
        }

        /// <summary>
        /// A null evaluator gives string.Empty, so callers can treat a resource with no text the
        /// same as one with empty text.
        /// </summary>
        public string EvaluateText()
        {
            if (_textEvaluator == null)
                return string.Empty;
            else
                return _textEvaluator.EvaluateText();
        }

        /// <summary>
        /// Null and empty both come back as string.Empty, so callers never see null here.
        /// </summary>
        public string Url
        {
            get
            {
                if (!string.IsNullOrEmpty(_url))
                    return _url;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// This is also true for subclasses of DynamicTextEvaluator, because the is test matches
        /// derived types.
        /// </summary>
        public bool IsDynamic
        {
            get
            {
                return _textEvaluator != null && _textEvaluator is DynamicTextEvaluator;
            }
        }
    }
}
