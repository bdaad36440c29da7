/*
 * Reads template preferences by name, supplies defaults when the template lacks a preference, and
 * memoizes a fixed set of settings in fields. The one-argument GetString, GetInt and GetBool wrap
 * bare names in parentheses and apply per-name defaults and fix-ups. The two-argument overloads
 * look up the exact name with the caller's default. The cached properties read the template only
 * on first access, so an existing cache does not see later changes to those preferences.
 */
using System;
using System.Linq;

namespace EvmeDex.Server.Engine
{
    public class PreferenceCache
    {
        #region Constants and Fields
        /// <summary>
        /// Every lookup queries this template; it is set once by the constructor.
        /// </summary>
        private Template _template;

        private const int DEF_MAX_REPEAT_COUNT = 500;
        private const int DEF_MAX_STACK_DEPTH = 500;
        private const string INTERVIEW_COMP_DEF_NAME = "INTERVIEW";

        /// <summary>
        /// A null value means the preference has not been read yet; after the first read it holds
        /// the answer.
        /// </summary>
        private bool? _hideInterviewOutline;
        private bool? _hideEndOfInterview;
        private bool? _generateDialogTitles;
        /// <summary>
        /// String caches use null for "not yet read" instead of a nullable wrapper.
        /// </summary>
        private string _resourceButtonText;
        private string _productTitle;
        private bool? _noAnswerFile;
        private bool? _varNamesInSummaries;
        private bool? _markAnswerFields;
        private Engine.PlaceholderType? _unansPlaceholder;
        private bool? _disableIrrelevantAnswers;
        private bool? _outlineVisible;
        private bool? _outlineMod;
        private bool? _resourcePaneVisible;
        private bool? _resourcePaneMod;
        private bool? _instantUpdateOn;
        private bool? _instantUpdateMod;
        private bool? _singlePageOn;
        private bool? _singlePageMod;
        #endregion

        #region Constructors
        public PreferenceCache(Template template)
        {
            _template = template;
        }
        #endregion

        #region Public Methods
        #region Get(), GetString(), and GetInt()
        /// <summary>
        /// Dispatches to the one-argument overloads, so the name normalization and per-name
        /// defaults apply. The cast goes through object because T cannot be converted directly. Any
        /// T other than string, int or bool throws.
        /// </summary>
        public T Get<T>(string name)
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)GetString(name);
            }
            else if (typeof(T) == typeof(int))
            {
                return (T)(object)GetInt(name);
            }
            else if (typeof(T) == typeof(bool))
            {
                return (T)(object)GetBool(name);
            }

            throw new Exception("Invalid type parameter while getting preference.");
        }


        public string GetString(string name)
        {
            // Example: "MAX_STACK_DEPTH" becomes "(MAX_STACK_DEPTH)". Names that already start
            // with "(" or with "VIEWS" are used as given.
            if (!name.StartsWith("(", StringComparison.Ordinal) && !name.StartsWith("VIEWS", StringComparison.Ordinal))
            {
                name = string.Concat("(", name, ")");
            }

            // A missing preference and an empty setting both arrive as an empty string, so the
            // fix-ups below treat them alike.
            string s = GetString(name, string.Empty);

            // Fix up the value returned.
            if (name == "(UNANSWERED VAR PLACEHOLDER)")
            {
                // An empty placeholder setting becomes the text of PlaceholderType.Default, so
                // callers that parse it get a valid value.
                if (string.IsNullOrEmpty(s))
                {
                    s = Engine.PlaceholderTypeToString(Engine.PlaceholderType.Default);
                }
            }
            else if (name == "(CUSTOM_INTERVIEW)")
            {
                // An empty custom interview name falls back to "INTERVIEW" only when
                // USE_INTERVIEW_COMPUTATION is set. Otherwise it stays empty.
                if (string.IsNullOrEmpty(s))
                {
                    if (GetBool("(USE_INTERVIEW_COMPUTATION)", false))
                    {
                        s = INTERVIEW_COMP_DEF_NAME;
                    }
                }
            }
            
            return s;
        }


        public string GetString(string name, string defaultValue)
        {
            Preference pref = _template.GetPreference(name);
            if (pref == null)
            {
                return defaultValue;
            }

            return pref.Setting;
        }


        public int GetInt(string name)
        {
            if (!name.StartsWith("(", StringComparison.Ordinal) && !name.StartsWith("VIEWS", StringComparison.Ordinal))
            {
                name = string.Concat("(", name, ")");
            }

            // Every integer preference defaults to 0 except the two limits below, which default to
            // 500.
            int defaultValue = 0;
            
            switch (name)
            {
                case "(MAX_REPEAT_COUNT)":
                    defaultValue = DEF_MAX_REPEAT_COUNT;
                    break;

                case "(MAX_STACK_DEPTH)":
                    defaultValue = DEF_MAX_STACK_DEPTH;
                    break;
            }
             
            return GetInt(name, defaultValue);
        }

        public int GetInt(string name, int defaultValue)
        {
            Preference pref = _template.GetPreference(name);
            if (pref == null)
            {
                return defaultValue;
            }

            // The value is produced by Preference's explicit conversion to int.
            return (int)pref;
        }


        public bool GetBool(string name)
        {
            if (!name.StartsWith("(", StringComparison.Ordinal) && !name.StartsWith("VIEWS", StringComparison.Ordinal))
            {
                name = string.Concat("(", name, ")");
            }

            // Most flags default to false. The cases below default to true, or derive their
            // default from another preference.
            bool defaultValue = false;

            switch (name)
            {
                case "(MARK_ANSWER_FIELDS)":
                case "(SERVER_INITIAL_INTERVIEW_OUTLINE)":   
                case "(SERVER_CAN_CHANGE_INTERVIEW_OUTLINE)":
                case "(SERVER_CAN_CHANGE_RESOURCE_PANE)":
                case "(SERVER_INITIAL_INSTANT_UPDATE)":
                case "(SERVER_CAN_CHANGE_INSTANT_UPDATE)":
                    defaultValue = true;
                    break;

                // The default is the inverse of USE_INTERVIEW_COMPUTATION, but only when
                // GENERATE_DEFAULT_INTERVIEW is absent. A stored setting always wins.
                case "(GENERATE_DEFAULT_INTERVIEW)":
                    // Generate default interview unless we're using interview computation.
                    defaultValue = !this.GetBool("(USE_INTERVIEW_COMPUTATION)", false);
                    break;
            }

            return GetBool(name, defaultValue);
        }

        public bool GetBool(string name, bool defaultValue)
        {
            Preference pref = _template.GetPreference(name);
            if (pref == null)
            {
                return defaultValue;
            }

            // The value is produced by Preference's explicit conversion to bool.
            return (bool)pref;
        }
        #endregion

        #region The Rest
        public bool HideInterviewOutline
        {
            get
            {
                // Each cached property calls the two-argument overload with an already bracketed
                // name and an explicit default. Those defaults match the switch in the
                // one-argument GetBool.
                if (!_hideInterviewOutline.HasValue)
                {
                    _hideInterviewOutline = GetBool("(HIDE_INTERVIEW_OUTLINE)", false);
                }

                return _hideInterviewOutline.Value;
            }
        }

        public bool HideEndOfInterview
        {
            get
            {
                if (!_hideEndOfInterview.HasValue)
                {
                    _hideEndOfInterview = GetBool("(HIDE_END_OF_INTERVIEW)", false);
                }

                return _hideEndOfInterview.Value;
            }
        }

        public bool GenerateDialogTitles
        {
            get
            {
                if (!_generateDialogTitles.HasValue)
                {
                    _generateDialogTitles = GetBool("(USE DEFAULT DLG TITLE ALWAYS)", false);
                }

                return _generateDialogTitles.Value;
            }
        }


        public string ResourceButtonText
        {
            get
            {
                // If the preference exists but its Setting is null, nothing is cached and the next
                // access looks it up again.
                if (_resourceButtonText == null)
                {
                    _resourceButtonText = GetString("(HELP BUTTON TEXT)", string.Empty);
                }

                return _resourceButtonText;
            }
        }


        public string ProductTitle
        {
            get
            {
                if (_productTitle == null)
                {
                    _productTitle = GetString("(DEFAULT DLG TITLE)", string.Empty);
                }

                return _productTitle;
            }
        }

        public bool NoAnswerFile
        {
            get
            {
                if (!_noAnswerFile.HasValue)
                {
                    _noAnswerFile = GetBool("(NO ANSWER FILE)", false);
                }

                return _noAnswerFile.Value;
            }
        }


        public bool VarNamesInSummaries
        {
            get
            {
                if (!_varNamesInSummaries.HasValue)
                {
                    _varNamesInSummaries = GetBool("(USE NAMES)", false);
                }

                return _varNamesInSummaries.Value;
            }
        }


        public bool MarkAnswerFields
        {
            get
            {
                if (!_markAnswerFields.HasValue)
                {
                    // The default is true, as in the one-argument GetBool's table.
                    _markAnswerFields = GetBool("(MARK_ANSWER_FIELDS)", true);
                }

                return _markAnswerFields.Value;
            }
        }


        public Engine.PlaceholderType UnansweredVarPlaceholder
        {
            get
            {
                if (!_unansPlaceholder.HasValue)
                {
                    // Uses the one-argument GetString, so an empty setting is replaced by the
                    // Default placeholder's text before StringToPlaceholderType parses it.
                    _unansPlaceholder = Engine.StringToPlaceholderType(GetString("(UNANSWERED VAR PLACEHOLDER)"));
                }

                return _unansPlaceholder.Value;
            }
        }


        public bool DisableIrrelevantAnswers
        {
            get
            {
                if (!_disableIrrelevantAnswers.HasValue)
                {
                    _disableIrrelevantAnswers = GetBool("(DISABLE_IRRELEVANT_ANSWERS)", false);
                }

                return _disableIrrelevantAnswers.Value;
            }
        }


        public bool OutlineVisibleInitially
        {
            get
            {
                if (!_outlineVisible.HasValue)
                {
                    // Default value is true.
                    _outlineVisible = GetBool("(SERVER_INITIAL_INTERVIEW_OUTLINE)", true);
                }

                return _outlineVisible.Value;
            }
        }


        public bool OutlineVisibleMod
        {
            get
            {
                if (!_outlineMod.HasValue)
                {
                    // Default value is true.
                    _outlineMod = GetBool("(SERVER_CAN_CHANGE_INTERVIEW_OUTLINE)", true);
                }

                return _outlineMod.Value;
            }
        }


        public bool ResourcePaneVisibleInitially
        {
            get
            {
                if (!_resourcePaneVisible.HasValue)
                {
                    // Default value is false.
                    _resourcePaneVisible = GetBool("(SERVER_INITIAL_RESOURCE_PANE)", false);
                }

                return _resourcePaneVisible.Value;
            }
        }


        public bool ResourcePaneVisibleMod
        {
            get
            {
                if (!_resourcePaneMod.HasValue)
                {
                    // Default value is true.
                    _resourcePaneMod = GetBool("(SERVER_CAN_CHANGE_RESOURCE_PANE)", true);
                }

                return _resourcePaneMod.Value;
            }
        }


        public bool InstantUpdateOnInitially
        {
            get
            {
                if (!_instantUpdateOn.HasValue)
                {
                    // Default value is true.
                    _instantUpdateOn = GetBool("(SERVER_INITIAL_INSTANT_UPDATE)", true);
                }

                return _instantUpdateOn.Value;
            }
        }


        public bool InstantUpdateMod
        {
            get
            {
                if (!_instantUpdateMod.HasValue)
                {
                    // Default value is true.
                    _instantUpdateMod = GetBool("(SERVER_CAN_CHANGE_INSTANT_UPDATE)", true);
                }

                return _instantUpdateMod.Value;
            }
        }


        public bool SinglePageOnInitially
        {
            get
            {
                if (!_singlePageOn.HasValue)
                {
                    // Default value is false.
                    _singlePageOn = GetBool("(SERVER_SINGLE_PAGE_INTERVIEW)", false);
                }

                return _singlePageOn.Value;
            }
        }


        public bool SinglePageMod
        {
            get
            {
                if (!_singlePageMod.HasValue)
                {
                    // Default value is false.
                    _singlePageMod = GetBool("(SERVER_CAN_CHANGE_SINGLE_PAGE_INTERVIEW)", false);
                }

                return _singlePageMod.Value;
            }
        }
        #endregion
        #endregion
    }
}
