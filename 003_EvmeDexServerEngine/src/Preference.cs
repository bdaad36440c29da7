/*
 * Holds one named preference as its raw setting text. Explicit conversions to string, int and bool
 * parse that text only when asked. A null Preference converts to a neutral value (empty string, 0
 * or false), so a caller can convert a preference that may be absent without a null check. The
 * public constants are fixed preference names for callers; this class itself never reads them.
 */
using System;

namespace EvmeDex.Server.Engine
{

	public class Preference : Component
	{

		#region Constants

		/// <summary>
		/// Most names are wrapped in parentheses. They mix underscores and spaces, so a constant's
		/// identifier does not always spell its exact value (for example
		/// USE_DEFAULT_DLG_TITLE_ALWAYS).
		/// </summary>
		public const string TPL_TITLE = "(TEMPLATE TITLE)";
		public const string TPL_DESC = "(TEMPLATE DESCRIPTION)";
		public const string POINTED_TO_CMP = "(POINTED TO CMP)";
		public const string USE_SHARED_INTERVIEW_PROPS = "(USE_SHARED_INTERVIEW_PROPS)";
		public const string USE_INTERVIEW_COMPUTATION = "(USE_INTERVIEW_COMPUTATION)";
		public const string GENERATE_DEFAULT_INTERVIEW = "(GENERATE_DEFAULT_INTERVIEW)";
		public const string HIDE_INTERVIEW_OUTLINE = "(HIDE_INTERVIEW_OUTLINE)";
		public const string DISABLE_IRRELEVANT_ANSWERS = "(DISABLE_IRRELEVANT_ANSWERS)";
		public const string HIDE_END_OF_INTERVIEW = "(HIDE_END_OF_INTERVIEW)";
		public const string USE_DEFAULT_DLG_TITLE_ALWAYS = "(USE DEFAULT DLG TITLE ALWAYS)";
		public const string HELP_BUTTON_TEXT = "(HELP BUTTON TEXT)";
		public const string CUSTOM_INTERVIEW = "(CUSTOM_INTERVIEW)";
		public const string ASKED_IRREL_VAR_ARCHIVE = "(ASKED_IRREL_VAR_ARCHIVE)";
		public const string UNASKED_REL_VAR_ARCHIVE = "(UNASKED_REL_VAR_ARCHIVE)";
		public const string IRREL_VAR_DEFAULT = "(IRREL_VAR_DEFAULT)";
		public const string USE_RAGGED_PROMPTS = "(USE_RAGGED_PROMPTS)";
		public const string COMBINE_DEF_DLGS = "(COMBINE_DEF_DLGS)";
		public const string USE_SHARED_ASSEMBLY_PROPS = "(USE_SHARED_ASSEMBLY_PROPS)";
		public const string MOVE_TO_TYPE_HERE = "(MOVE TO TYPE HERE)";
		public const string NO_ANSWER_FILE = "(NO ANSWER FILE)";
		public const string DEFAULT_DLG_TITLE = "(DEFAULT DLG TITLE)";
		public const string USE_NAMES = "(USE NAMES)";
		public const string UNANSWERED_VAR_PLACEHOLDER = "(UNANSWERED VAR PLACEHOLDER)";
		public const string MAX_REPEAT_COUNT = "(MAX_REPEAT_COUNT)";
		public const string MAX_STACK_DEPTH = "(MAX_STACK_DEPTH)";
		public const string PROCESS_DLGS_WHILE_ASM_DOCS = "(PROCESS_DLGS_WHILE_ASM_DOCS)";
		public const string MARK_ANSWER_FIELDS = "(MARK_ANSWER_FIELDS)";
		public const string ENABLE_EDIT_ANSWER = "(ENABLE_EDIT_ANSWER)";
		public const string UPDATE_TOC = "(UPDATE_TOC)";
		public const string MACRO_TEMPLATE_FILE = "(MACRO_TEMPLATE_FILE)";
		public const string COMMON_COMPONENT_FILE = "(COMMON_COMPONENT_FILE)";
		public const string TEMPLATE_ID = "(TEMPLATE_ID)";
		public const string ADDITIONAL_TEMPLATES = "(ADDITIONAL_TEMPLATES)";
		public const string OTHER_ADDITIONAL_FILES = "(OTHER_ADDITIONAL_FILES)";
		public const string USE_SHARED_HIDDENDATA_PROPS = "(USE_SHARED_HIDDENDATA_PROPS)";
		public const string REMOVE_REVISION_IDS = "(REMOVE_REVISION_IDS)";
		public const string REMOVE_PROPERTY_CODES = "(REMOVE_PROPERTY_CODES)";
		public const string REMOVE_STYLES = "(REMOVE_STYLES)";
		public const string REMOVE_METAFILES = "(REMOVE_METAFILES)";
		public const string REMOVE_HD_ANSWER_MARKS = "(REMOVE_HD_ANSWER_MARKS)";
		public const string REMOVE_ANNOTATIONS = "(REMOVE_ANNOTATIONS)";
		public const string REMOVE_TRACKED_CHANGES = "(REMOVE_TRACKED_CHANGES)";
		public const string REMOVE_CHANGE_TRACKING = "(REMOVE_CHANGE_TRACKING)";
		public const string REMOVE_TITLE = "(REMOVE_TITLE)";
		public const string REMOVE_SUBJECT = "(REMOVE_SUBJECT)";
		public const string REMOVE_AUTHOR = "(REMOVE_AUTHOR)";
		public const string REMOVE_MANAGER = "(REMOVE_MANAGER)";
		public const string REMOVE_COMPANY = "(REMOVE_COMPANY)";
		public const string REMOVE_CATEGORY = "(REMOVE_CATEGORY)";
		public const string REMOVE_KEYWORDS = "(REMOVE_KEYWORDS)";
		public const string REMOVE_COMMENTS = "(REMOVE_COMMENTS)";
		public const string REMOVE_HYPERLINK_BASE = "(REMOVE_HYPERLINK_BASE)";
		public const string REMOVE_STATISTICS = "(REMOVE_STATISTICS)";
		public const string REMOVE_CUSTOM_PROPERTIES = "(REMOVE_CUSTOM_PROPERTIES)";
		public const string REMOVE_EDITABLE_TEXT_BOOKMARKS = "(REMOVE_EDITABLE_TEXT_BOOKMARKS)";
		public const string REMOVE_HTML_INFO = "(REMOVE_HTML_INFO)";
		public const string REMOVE_UNUSED_HEADERS_AND_FOOTERS = "(REMOVE_UNUSED_HEADERS_AND_FOOTERS)";
		public const string REMOVE_PROOFING = "(REMOVE_PROOFING)";
		public const string REMOVE_GO_BACK_BKMK = "(REMOVE_GO_BACK_BKMK)";
		public const string USE_SHARED_SERVER_PROPS = "(USE_SHARED_SERVER_PROPS)";
		public const string ONLINE_COMPAT_MODE = "(ONLINE COMPATIBILITY MODE)";
		public const string SERVER_INITIAL_INTERVIEW_OUTLINE = "(SERVER_INITIAL_INTERVIEW_OUTLINE)";
		public const string SERVER_INITIAL_RESOURCE_PANE = "(SERVER_INITIAL_RESOURCE_PANE)";
		public const string SERVER_INITIAL_INSTANT_UPDATE = "(SERVER_INITIAL_INSTANT_UPDATE)";
		public const string SERVER_CAN_CHANGE_INTERVIEW_OUTLINE = "(SERVER_CAN_CHANGE_INTERVIEW_OUTLINE)";
		public const string SERVER_CAN_CHANGE_RESOURCE_PANE = "(SERVER_CAN_CHANGE_RESOURCE_PANE)";
		public const string SERVER_CAN_CHANGE_INSTANT_UPDATE = "(SERVER_CAN_CHANGE_INSTANT_UPDATE)";
		public const string DISALLOW_DOCUMENT_PREVIEW = "(DISALLOW_DOCUMENT_PREVIEW)";
		public const string SERVER_SINGLE_PAGE_INTERVIEW = "(SERVER_SINGLE_PAGE_INTERVIEW)";
		public const string SERVER_CAN_CHANGE_SINGLE_PAGE_INTERVIEW = "(SERVER_CAN_CHANGE_SINGLE_PAGE_INTERVIEW)";
		public const string USE_SHARED_ANSWERUPLOAD_PROPS = "(USE_SHARED_ANSWERUPLOAD_PROPS)";
		public const string UPLOAD_URL = "(UPLOAD URL)";
		public const string UPLOAD_URL_DESCRIPTION = "(UPLOAD URL DESCRIPTION)";
		public const string UPLOAD_ALWAYS = "(UPLOAD ALWAYS)";
		public const string PASSWORD = "(PASSWORD)";
		public const string EXPIRATION = "(EXPIRATION)";
		public const string CONTROL_FILE = "(CONTROL FILE)";
		public const string REGISTER = "(REGISTER)";
		public const string EXPIRE_MESSAGE = "(EXPIRE MESSAGE)";
		/// <summary>
		/// Unlike every other name here, these two are not wrapped in parentheses.
		/// </summary>
		public const string VIEWS_INI = "VIEWS_INI";
		public const string VIEWS_COMMON_SWITCHES = "VIEWS COMMON SWITCHES";
		public const string WARN_SET_AND_SAVED = "(WARN_SET_AND_SAVED)";
		public const string WARN_SET_AND_ASKED = "(WARN_SET_AND_ASKED)";
		public const string WARN_ASKED_TWICE = "(WARN_ASKED_TWICE)";
		public const string WARN_USED_THEN_SET = "(WARN_USED_THEN_SET)";
		public const string WARN_USED_THEN_ASKED = "(WARN_USED_THEN_ASKED)";
		public const string WATCH_VARIABLES = "(WATCH_VARIABLES)";
		public const string LIST_USED_IN_COMPONENTS = "(LIST_USED_IN_COMPONENTS)";

		#endregion

		#region Private fields

		/// <summary>
		/// Raw text exactly as supplied. All three conversion operators read this field directly
		/// and never cache a parsed result.
		/// </summary>
		private string _setting;

		#endregion

		/// <summary>
		/// Name and title go to Component. The setting is stored without validation, so a bad value
		/// shows up only when a conversion is tried.
		/// </summary>
		public Preference(string name, TextEvaluator titleEvaluator, string setting)
			: base(name, titleEvaluator)
		{
			_setting = setting;
		}

		#region Public Properties

		/// <summary>
		/// Returns the unparsed text, which may be null if null was passed to the constructor.
		/// </summary>
		public string Setting
		{
			get { return _setting; }
		}

		#endregion

		#region Public Operators

		// Convert preference to string.
		public static explicit operator string(Preference p)
		{
			// A missing preference reads as an empty string. A present preference returns its
			// setting as is, including null.
			if (p != null)
				return p._setting;
			else
				return String.Empty;
		}

		// Convert preference to int.
		public static explicit operator int(Preference p)
		{
			// NumberStyles.None accepts digits only, with no sign, whitespace or separators. So
			// "42" gives 42, but " 42" or "-1" throws FormatException, a value above int.MaxValue
			// throws OverflowException, and a null setting throws ArgumentNullException. Only a
			// null Preference yields 0.
			if (p != null)
				return int.Parse(p._setting, System.Globalization.NumberStyles.None, System.Globalization.NumberFormatInfo.InvariantInfo);
			else
				return 0;
		}

		// Convert preference to bool.
		public static explicit operator bool(Preference p)
		{
			// Only "True" in any letter case gives true. "1", "yes", an empty string, a null
			// setting and a null Preference all give false without throwing.
			return p != null && String.Equals(p._setting, "True", StringComparison.OrdinalIgnoreCase);
		}

		#endregion
	}

}
