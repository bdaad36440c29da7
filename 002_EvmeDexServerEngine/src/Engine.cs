using System;
using System.Text;
using System.Windows;
using System.Windows.Browser;
using System.Reflection;
using System.Collections.Generic;
#if SILVERLIGHT
using Microsoft.CSharp;
using System.Linq;
#endif

namespace EvmeDex.Server.Engine
{
    public class Engine : IRuntime
    {					
        #region Construction & Destruction

        public const string tkn_empty = "$EMPTY$";
        const double RUN_RATE_EPSILON = 0.0001;

        string _rootTemplateName;
        string _rootAssemblyName;
		TemplateManager _templates;
		UIState _uiState;
        PreferenceCache _prefs;
        AnswerSet _answers;

        string _templateTitle;
        bool _docPreviewEnabled;
        bool _answerSummaryEnabled;
        bool _progressBarEnabled;
        string _saveAnswersUrl;
        bool _showAllResourceButtons;
        int _resourcePaneInitialHeight, _interviewOutlineInitialWidth;
        
        DotCodeParser _dotCodeParser;
        Stack<Interview> _interviewStack;

        bool _allTemplatesLoaded;
        bool _initialAnswersLoaded;
        bool _askNone;

        String _imageUrl;

        int _bulkAnswerChangeDepth;

        bool _testMode;
        bool _autoInterviews;
        bool _disableFinishWarning;

        PlaceholderType _unansPlaceholder;

        string _language;

        public static bool TestInBrowser { get; private set; }
        public static string TemplateLocator { get; private set; }
        public static Dictionary<string, DataSourceAddress> DataSourceAddressDict { get; private set; }

        #region Static Initialization
        
        /// <summary>
        /// Static Initialization of the Engine class
        /// </summary>
        static Engine()
        {
            // created to trigger static class initialization
            new TextValue(string.Empty);
            new NumberValue(0);
            new DateValue(DateTime.Now);
            new TrueFalseValue(false);
            new MultipleChoiceValue(string.Empty);
            new TimeSpanValue(1, Period.Days);
            RepeatIndices.IsNullOrEmpty();
            TestInBrowser = (bool)System.Windows.Browser.HtmlPage.Window.GetProperty("HDTestInBrowser");
            TemplateLocator = (string)System.Windows.Browser.HtmlPage.Window.GetProperty("HDTemplateLocator");
            var datasources_v3 = System.Windows.Browser.HtmlPage.Window.GetProperty("HDDataSources") as ScriptObject;

            if (datasources_v3 != null)
            {
                var paths = datasources_v3.ConvertTo<DataSourceAddress[]>();         

                Engine.DataSourceAddressDict = paths.ToDictionary(ds => ds.Name, new DataSourceNameEqualityCompararer());
            }
        }
        #endregion
        
        public Engine(string testTemplateName)
            : this(string.Empty, testTemplateName, System.Reflection.Assembly.GetExecutingAssembly().FullName)
        {

        }
        
        /// <summary>
        /// Initializes a new instance of the Engine class
        /// </summary>
        public Engine(string templateDownloadPath, string rootTemplateName, string rootAssemblyName)
        {
            _rootTemplateName = rootTemplateName;
            _rootAssemblyName = rootAssemblyName;
            _answers = new AnswerSet();
            _initialAnswersLoaded = false;
            _allTemplatesLoaded = false;
            _bulkAnswerChangeDepth = 1; // call to EndBulkAnswerChange is when answers are fully loaded
            _prefs = null;
            _dotCodeParser = new DotCodeParser();
            _interviewStack = new Stack<Interview>(2);
            _interviewStack.Push(new Interview(this, _rootTemplateName, _rootAssemblyName, null, null));

            _templateTitle = string.Empty;
            _docPreviewEnabled = false;
            _answerSummaryEnabled = true;
            _progressBarEnabled = true;
            _saveAnswersUrl = string.Empty;
            _showAllResourceButtons = false;

            _templates = new TemplateManager(this, templateDownloadPath, _rootTemplateName, _rootAssemblyName);
            _templates.TemplateDownloaded += new EventHandler<TemplateDownloadedEventArgs>(TemplateDownloaded);

            _language = "ENG";
        }

        public static void Alert(String msg)
        {
            if (!String.IsNullOrEmpty(msg))
            {
                StringBuilder sb = new StringBuilder();
                DotCodeParser dotCodeParser = new DotCodeParser();

                IDotCodeParserSource source = new StringParserSource(msg);
                IDotCodeFormatter formatter = new HtmlFormatter(sb);
                dotCodeParser.Parse(source, formatter, false);                    
                
                ScriptObject api = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
                api.Invoke("ShowMessageBox", new Object[] {sb.ToString()} );	
            }	                            		
        }

        public static void ExceptionAlert(string textId, Exception e)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Locale.GetStr(textId));
            builder.AppendLine();
            builder.Append(e.Message);

            while (e.InnerException != null)
            {
                e = e.InnerException;
                builder.AppendLine();
                builder.Append(e.Message);
            }

            Alert(builder.ToString());                
        }

        internal void DoNavigatedJSAPI(InterviewNode curNode)
        {
            if (NavigatedJSAPI != null)
            {
                NavigatedJSAPI(this, new NavigatedJSAPIEventArgs((curNode == null) ? string.Empty : curNode.Variable.Name));
            }
        }
        public delegate void DoPreNavigateJSAPIDel(bool s, string m);
        public delegate void NavigationDelegateContinuationDel(bool proceed, string message);
        internal void DoPreNavigateJSAPI(string cmd, string target, string errMessage, DoPreNavigateJSAPIDel callback)
        {                                   
            if (PreNavigateJSAPI != null)
            {                                         
                PreNavigateJSAPI(this , new PreNavigateJSAPIEventArgs(cmd, target, (PreNavigateJSAPIEventArgs e) => { if (e.Cancel) callback(false, e.CancelMessage); else callback(true, e.CancelMessage); }));
            }
        }

        #endregion

        #region Document Assembly API Methods
        /// <summary>
        /// Gets the Engine's TemplateManager
        /// </summary>		
        public TemplateManager Templates { get { return _templates; } }
        /// <summary>
        /// Gets the current Interview's Navigator object
        /// </summary>
        public Navigator Navigator { get { return this.CurrentInterview.Navigator; } }
        /// <summary>
        /// Gets the Engine's DotCodeParser object
        /// </summary>
        public DotCodeParser DotCodeParser { get { return _dotCodeParser; } }

        /// <summary>
        /// Gets or sets the URL to the NavPane's review interview button image
        /// </summary>
        public string InterviewImageUrl { get { return _imageUrl; } set { _imageUrl = value; } }

        /// <summary>
        /// Gets or sets the TestMode (When running within a test framework)
        /// </summary>		
        public bool TestMode { get { return _testMode; } set { _testMode = value; } }

        /// <summary>
        /// Gets the name of the root template used in Interview
        /// </summary>
        public string RootTemplateName { get { return _rootTemplateName; } }

        public string RootAssemblyName { get { return _rootAssemblyName; } }

        /// <summary>
        /// Gets the PreferenceCache for the root template
        /// </summary>
        public PreferenceCache PreferenceCache { get { return _prefs; } }

        /// <summary>
		/// Gets the preference value for the specified preference name of the root template
		/// </summary>
		/// <param name="name">Name of the preference to retrieve</param>
		/// <returns>Value of the preference</returns>
        public T GetPreference<T>(string name)
        {
            return _prefs.Get<T>(name);
        }
        
		/// <summary>
        /// Dictates that no change notifications should be sent until EndBulkAnswerChange is called
        /// </summary>
        public void BeginBulkAnswerChange()
        {
            _bulkAnswerChangeDepth++;
        }
        /// <summary>
        /// Enables change notifications
        /// </summary>
        public void EndBulkAnswerChange()
        {
            EndBulkAnswerChange(true);
        }
        public void EndBulkAnswerChange(bool updateIfNecessary)
        {
            if (_bulkAnswerChangeDepth == 0)
                throw new InvalidOperationException("EndBulkAnswerChange() called when Engine was not in a bulk answer change.");

            _bulkAnswerChangeDepth--;

            if (_bulkAnswerChangeDepth == 0)
            {
                if (updateIfNecessary && !this.CurrentInterview.IsProcessing)
                {
                    this.CurrentInterview.Update();
                }
            }					
        }
        /// <summary>
        /// Is the Engine in a bulk answer change?
        /// </summary>
        public bool InBulkAnswerChange
        {
            get { return _bulkAnswerChangeDepth > 0; }
        }
        /// <summary>
        /// Does the current Interview have any answers with validation errors?
        /// </summary>
        /// <returns>Indication that the current Interview has answers with validation errors</returns>
        public bool HasValidationErrors()
        {
            return this.CurrentInterview.HasValidationErrors();
        }
        public ValueType GetValueType(string varName)
        {
            return this.CurrentInterview.GetValueType( varName );
        }

        public bool VarIsMarked(string varName)
        {
            return this.CurrentInterview.VarIsMarked( varName );
        }

        public void SetValueType(string varName, ValueType valType, bool marked)
        {
            this.CurrentInterview.SetValueType( varName, valType, marked );
        }
		/// <summary>
		/// Gets or sets the title of the Interview
		/// </summary>		
		public string TemplateTitle { get { return _templateTitle; } set { _templateTitle = value; } }
		/// <summary>
		/// Gets or sets whether the Interview should show the Document Preview button
		/// </summary>		
		public bool DocPreviewEnabled { get { return _docPreviewEnabled; } set { _docPreviewEnabled = value; } }
		/// <summary>
		/// Gets or sets whether the Interview should show the Answer Summary button
		/// </summary>		
		public bool AnswerSummaryEnabled { get {return _answerSummaryEnabled; } set{_answerSummaryEnabled = value; } }
		/// <summary>
		/// Gets or sets whether the Interview should show the Progress Bar
		/// </summary>		
		public bool ProgressBarEnabled { get { return _progressBarEnabled; } set { _progressBarEnabled = value; } }
		/// <summary>
		/// Gets or sets the SaveAnswersUrl of the Interview
		/// </summary>		
		public string SaveAnswersUrl { get { return _saveAnswersUrl; } set { _saveAnswersUrl = value; } }
		/// <summary>
		/// Gets or sets whether all resource buttons should be shown in the resource pane
		/// </summary>		
		public bool ShowAllResourceButtons { get { return _showAllResourceButtons; } set { _showAllResourceButtons = value; } }
		/// <summary>
		/// Gets or sets the initial height of the resource pane
		/// </summary>		
		public int ResourcePaneInitialHeight { get { return _resourcePaneInitialHeight; } set { _resourcePaneInitialHeight = value; } }
		/// <summary>
		/// Gets or sets the initial width of the interview outline pane
		/// </summary>		
		public int InterviewOutlineInitialWidth { get { return _interviewOutlineInitialWidth; } set { _interviewOutlineInitialWidth = value; } }
        #endregion

        #region Engine internal members and methods

        internal AnswerSet Answers
        {
            get { return _answers; }
        }
        internal Stack<Interview> InterviewStack
        {
            get { return _interviewStack; }
        }
        internal bool AllTemplatesLoaded
        {
            get { return _allTemplatesLoaded; }
        }
        internal bool AutoInterviews
        {
            get { return _autoInterviews; }
        }

        internal bool TryGetTemplate(string templateName, string assemblyName, out Template template)
        {
            bool retVal = _templates.GetTemplate(templateName, assemblyName, out template);
            if (!retVal)
            {
                _templates.ResetNew();
                _allTemplatesLoaded = false;
            }
            return retVal;
        }
        internal bool CheckForNewInserts()
        {
            bool retVal = !_templates.NewTemplatesAdded && (_templates.IncompleteDownloads == 0);
            _templates.ResetNew();
            _allTemplatesLoaded = retVal;
            return retVal;
        }

        #endregion

        #region Load, Clear, and Get Answers
        public void AnswerLoadingComplete()
        {
            EndBulkAnswerChange(false);
            _initialAnswersLoaded = true;
            this.TryInterviewUpdate();
        }
        public void LoadAnswerValue<T>(string varName, T value, params int[] rptIdx) where T : IValue
        {
            LoadAnswerValue(varName, value, true, true, true, rptIdx);			 
        }
        public void LoadAnswerValue<T>(string varName, T value, bool saveAnswer, params int[] rptIdx) where T : IValue
        {
            LoadAnswerValue(varName, value, saveAnswer, true, true, rptIdx);
        }

        public void LoadAnswerValue<T>(string varName, T value, bool saveAnswer, bool userExtendible, bool userModifiable, params int[] rptIdx) where T : IValue
        {
            Answer answer;
            if (!_answers.TryGetAnswer(varName, value.Type, out answer))
            {
                answer = _answers.CreateAnswer<T>(varName);
            }
            if (!saveAnswer)
                answer.Save = false;

            if (_initialAnswersLoaded)
            {
                answer.SetValue<T>(value, rptIdx);
            }
            else
            {
                answer.InitValue<T>(value, userModifiable, rptIdx);
                if (!userExtendible)
                    answer.UserExtendible = userExtendible;
            }
        }
        public void ClearAnswer(string varName, ValueType T, params int[] rptIdx)
        {
            Answer answer = GetAnswer(varName, T);
            if (answer != null)
            {
                answer.ClearValue(rptIdx);
            }
        }
        public void ClearAnswers()
        {
            this.BeginBulkAnswerChange();
            _answers.Clear();
            _answers.OnAnswerChanged(null, null, ValueChangeType.BecameUnanswered);
            this.EndBulkAnswerChange();
        }
        public void SetAnswerDTD(string dtd)
        {
            _answers.DTD = dtd;
        }

        public Answer GetAnswer(string varName, ValueType T)
        {
            Answer answer;
            _answers.TryGetAnswer(varName, T, out answer);
            return answer;
        }
        public T GetAnswerValue<T>(string varName, ValueType valType, params int[] rptIdx) where T : IValue
        {
            Answer answer;
            answer = GetAnswer(varName, valType);
            if (answer != null)
                return answer.GetValue<T>(rptIdx);
            else
                return default(T);
        }
        public string GetResourceString(string key)
        {
            return Locale.GetStr(key);
        }

        public String GetXMLAnswers(bool includeBOM)
        {
            return _answers.GetXMLString(includeBOM);
        }
        #endregion

        #region API Navigation

        public InterviewNode CurrentOutlineNode { get { return this.CurrentInterview.CurrentOutlineNode; } }

		bool _nextFollowsOutline = true;
        /// <summary>
        /// Gets or sets whether the important CurrentOutlineNode property should follow the default interview path
        /// </summary>
        public bool NextFollowsOutline { get { return _nextFollowsOutline;} set{ _nextFollowsOutline = value; } }

		bool _requiredAsterisk = true;      	
        /// <summary>
        /// Gets or sets whether the optional or required interview status of an item is shown via marking an asterisk before the item.
        /// </summary>
        public bool RequiredAsterisk { get {return _requiredAsterisk; } set{_requiredAsterisk = value; } }

        public bool DisableFinishWarning { get { return _disableFinishWarning; } set { _disableFinishWarning = value; } }

		#endregion
		
		#region Unanswered Variable Placeholder

        public enum PlaceholderType { Default, Nothing, Asterisks, Underscores, AsterisksAndVarName, BracketedVarName };
		
		public static PlaceholderType StringToPlaceholderType(string value)
		{
			switch(value)
			{
				case "Nothing":
					return PlaceholderType.Nothing;
				case "Asterisks":
					return PlaceholderType.Asterisks;
				case "Underscores":
					return PlaceholderType.Underscores;
				case "*** Variable ***":
					return PlaceholderType.AsterisksAndVarName;
				case "[Variable]":
					return PlaceholderType.BracketedVarName;
				default:
					return PlaceholderType.Default;
			}
		}
		
		public static string PlaceholderTypeToString(PlaceholderType value)
		{
			switch(value)
			{
				case PlaceholderType.Default:
					return "Default";
				case PlaceholderType.Nothing:
					return "Nothing";
				case PlaceholderType.Asterisks:
					return "Asterisks";
				case PlaceholderType.Underscores:
					return "Underscores";
				case PlaceholderType.AsterisksAndVarName:
					return "*** Variable ***";
				case PlaceholderType.BracketedVarName:
					return "[Variable]";
				default:  // Cannot happen, but compiler can't figure it out
					throw new ArgumentOutOfRangeException("value");
			}
		}
		
		public PlaceholderType UnansweredPlaceholder
		{
			get { 
				PlaceholderType retVal = _prefs.UnansweredVarPlaceholder;
				if(retVal == PlaceholderType.Default)
					return _unansPlaceholder == PlaceholderType.Default ? PlaceholderType.AsterisksAndVarName : _unansPlaceholder;
				return retVal;
			}
		}
		
		public string DefaultUnansweredText 
		{
			get {
				return PlaceholderTypeToString(_unansPlaceholder);
			}
			set {
				_unansPlaceholder = StringToPlaceholderType(value);
			}
		}

		#endregion
		
		#region Object Model Interface

		public static bool Confirm(string msg)
		{
			return HtmlPage.Window.Confirm(msg);	
		}

        internal string ResolveDotCodes(string input)
        {
            StringBuilder answer = new StringBuilder();
            this.DotCodeParser.Parse(new StringParserSource(input),
                new HtmlFormatter(answer), false);
            return answer.ToString();
        }

        internal void OnChangeUIState(UIState newState, string message)
        {
            if (newState != _uiState)
            {
                _uiState = newState;
                if (ChangeUIState != null)
                    ChangeUIState(this,
                        new ChangeUIStateEventArgs(newState, message));
            }
        }

        public event EventHandler<ChangeUIStateEventArgs> ChangeUIState;

        internal void OnBeforeInterviewUpdate()
        {
            if (BeforeInterviewUpdate != null)
                BeforeInterviewUpdate(this, EventArgs.Empty);
        }

        public event EventHandler BeforeInterviewUpdate;


        internal void OnAfterInterviewUpdate()
        {
            if (AfterInterviewUpdate != null)
                AfterInterviewUpdate(this, EventArgs.Empty);
        }

        public event EventHandler AfterInterviewUpdate;

        internal bool OnInterviewComplete()
        {
            if (InterviewComplete != null)
            {
                InterviewCompleteEventArgs e = new InterviewCompleteEventArgs();
                InterviewComplete(this, e);
                return !e.Cancel;
            }
            else
                return true;
        }

        public event EventHandler<InterviewCompleteEventArgs> InterviewComplete;

        public event EventHandler<NavigatedJSAPIEventArgs> NavigatedJSAPI;

        public event EventHandler<PreNavigateJSAPIEventArgs> PreNavigateJSAPI;

        #endregion

        private void TemplateDownloaded(object sender, TemplateDownloadedEventArgs e)
        {
            if (this.CurrentInterview.InFullRebuild)
                return;
            if (_prefs == null && e.TemplateName == _rootTemplateName)
            {
                InitializePreferences();                
            }
            _allTemplatesLoaded = e.DownloadsInProgress == 0;
            if (!TryInterviewUpdate() && _initialAnswersLoaded)
            {
                if (this.CurrentInterview.CanUpdate)
                    this.CurrentInterview.TryProcessTemplate(e.TemplateName, e.AssemblyName);
            }
        }
        private void InitializePreferences()
        {
            Template template;
            if (_templates.GetTemplate(_rootTemplateName, _rootAssemblyName, out template))
            {
                _prefs = new PreferenceCache(template);
                if (!template.HasTemplateInterview)
                {
                    _autoInterviews = false;
                }
                else
                {
                    _autoInterviews = _prefs.DisableIrrelevantAnswers;
                }
            }
        }
        private bool TryInterviewUpdate()
        {
            if (_initialAnswersLoaded && _allTemplatesLoaded && this.CurrentInterview.CanUpdate)
            {
                this.CurrentInterview.Update();
                return true;
            }
            return false;
        }
        public void DoAnswerSync()
        {
            DialogItemNode item = this.CurrentInterview.GetFocusItem();
            if (item != null)
                item.OnAnswerSync();
        }
        public string GetBookmark()
        {
            return this.CurrentInterview.GetBookmark();
        }
        public string QueuedBookmark
        {
            get { return this.CurrentInterview.QueuedBookmark; }
        }

        public void GotoBookmark(string bookmark)
        {
            this.CurrentInterview.GotoBookmark(bookmark);
        }
        public Interview CurrentInterview
        {
            get
            {
                return _interviewStack.Peek();
            }
        }
        public void PushTemplate(Template tpl)
        {
            this.CurrentInterview.PushTemplate(tpl);
        }
        public void PopTemplate(Template tpl)
        {
            this.CurrentInterview.PopTemplate(tpl);
        }
        public T GetVarValue<T>(string varName, params NumberValue[] indices) where T : IValue
        {
            return this.CurrentInterview.GetVarValue<T>(varName, indices);			
        }
        public T GetVarValueAllowUnans<T>(string varName, params NumberValue[] indices) where T : IValue
        {
            return this.CurrentInterview.GetVarValueAllowUnans<T>(varName, indices);
        }
        public void SetVarValue<T>(string varName, T value, params NumberValue[] indices) where T : IValue
        {					
            this.CurrentInterview.DoSetVarValue(varName, value, true, indices);			
        }
		public void DefaultVarValue<T>(string varName, T value, params NumberValue[] indices) where T : IValue
        {					
            this.CurrentInterview.DoSetVarValue(varName, value, false, indices);			
        }


        public void IncVarValue(string varName, params NumberValue[] indices)
		{
			NumberValue n = this.CurrentInterview.GetVarValueImpl<NumberValue>(varName, false, indices);
			if(n.IsAnswered)
                this.SetVarValue(varName, n + (NumberValue)1, indices);
		}
		public void DecVarValue(string varName, params NumberValue[] indices)
		{
			NumberValue n = this.CurrentInterview.GetVarValueImpl<NumberValue>(varName, false, indices);
			if(n.IsAnswered)
                this.SetVarValue(varName, n - (NumberValue)1, indices);
        }
		public void MergeVar(string varName, params NumberValue[] indices)
		{
			this.CurrentInterview.IncludeVar(varName, Interview.VariableIncludeMode.TemplateMerge, indices);
		}
		public void AskVar(string varName, bool repeatStatement)
		{
			this.CurrentInterview.IncludeVar(varName, repeatStatement ? Interview.VariableIncludeMode.ExplicitRepeat : Interview.VariableIncludeMode.ExplicitAsk);
		}
		public void PushUnans()
		{
			this.CurrentInterview.PushUnans();
		}
		public void PopUnans()
		{
			this.CurrentInterview.PopUnans();
		}
		public bool Unans
		{
			get {
                return this.CurrentInterview.Unans; 
            }
			set {
                this.CurrentInterview.Unans = value; 
            }
		}
		public bool ProcessTemplate(string templateName, string assemblyName)
		{
            if (this.CurrentInterview.InComputationScript &&
                this.CurrentInterview.ComputationInsertTracker != null)
            {
                ComputationInsertTracker t = 
                    this.CurrentInterview.ComputationInsertTracker;
                if (t.IsInsertSet)
                    throw new EvmeDexIntrinsicException("Only a single INSERT statement can be procesed for a computation.");
                t.InsertTemplateName = templateName;
                t.InsertAssemblyName = assemblyName;
                return true;
            }
            else
                return this.CurrentInterview.ProcessScript(templateName, assemblyName, null);
        }

        public void ProcessVariableInsert(TextValue textValue, bool isTemplate)
        {
            if (!textValue.IsAnswered) return;
            if (isTemplate)
            {
                string templateName = textValue.Value;
                string assemblyName = string.Format("{0}, Version=1.0.0.0, Culture=neutral", Util.MakeValidIdent(textValue.Value));
                if (this.CurrentInterview.InComputationScript && 
                    this.CurrentInterview.ComputationInsertTracker != null)
                {
                    ComputationInsertTracker t =
                        this.CurrentInterview.ComputationInsertTracker;
                    if (t.IsInsertSet)
                        throw new EvmeDexIntrinsicException("Only a single INSERT statement can be procesed for a computation.");
                    t.InsertTemplateName = templateName;
                    t.InsertAssemblyName = assemblyName;
                }
                else
                    this.CurrentInterview.ProcessScript(templateName, assemblyName, null);
            }
        }

        public void BeginInsertTracking()
        {
            this.CurrentInterview.ComputationInsertTracker = 
                new ComputationInsertTracker();
        }

        public void EndInsertTracking()
        {
            if (this.CurrentInterview.ComputationInsertTracker != null)
            {
                ComputationInsertTracker t =
                    this.CurrentInterview.ComputationInsertTracker;
                if (t.IsInsertSet)
                    this.CurrentInterview.ProcessScript(t.InsertTemplateName, t.InsertAssemblyName, null);
                this.CurrentInterview.ComputationInsertTracker = null;
            }
        }
        public NumberValue GetPN(int level)
        {
            return this.CurrentInterview.GetPN(level);
        }
        public void SetPN(int level, NumberValue numberValue)
        {
            this.CurrentInterview.SetPN(level, numberValue);
        }
        public void SetLanguage(string language, char thousandsSeparator, char decimalSeparator)
        {
            _language = language;
        }
                		
		public TextValue Language
		{
			get { return new TextValue(_language == null ? string.Empty : _language); }
		}
		
        public string FormatValue<T>(T value, string varName, 
            string fieldText, MergeFormat mergeFormat)
            where T : IValue
        {
            return this.CurrentInterview.FormatValue(value, varName, fieldText, mergeFormat);
        }
        public NumberValue DlgAt(string dialogName)
        {
            return TopRptNdx;
        }
        public bool AskNone
        {
            internal get { return _askNone; }
            set { _askNone = value; }
        }
        public UnansweredValue SetUnanswered()
        {
			Unans = true;
			return new UnansweredValue();
        }

        public TrueFalseValue Contains(TextValue textValue1, TextValue textValue2)
        {
            // Apparently we don't check Unans here.  We will to match EvmeDex 7 behaviour
            if (Unans || !textValue1.IsAnswered || !textValue2.IsAnswered)
                return TrueFalseValue.Unanswered;
            return new TrueFalseValue(textValue1.Value.IndexOf(textValue2.Value, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        public TrueFalseValue StartsWith(TextValue textValue1, TextValue textValue2)
        {
            // Apparently we don't check Unans here.  We will to match EvmeDex 7 behaviour
            if (Unans || !textValue1.IsAnswered || !textValue2.IsAnswered)
                return TrueFalseValue.Unanswered;
            return new TrueFalseValue(textValue1.Value.StartsWith(textValue2.Value, StringComparison.OrdinalIgnoreCase));
        }
        public TrueFalseValue EndsWith(TextValue textValue1, TextValue textValue2)
		{
			// Apparently we don't check Unans here.  We will to match EvmeDex 7 behaviour
			if(Unans || !textValue1.IsAnswered || !textValue2.IsAnswered)
				return TrueFalseValue.Unanswered;
			return new TrueFalseValue(textValue1.Value.EndsWith(textValue2.Value, StringComparison.OrdinalIgnoreCase));
		}
		public TrueFalseValue IsEmpty(TextValue textValue)
		{
            // Apparently we don't check Unans here.  We will to match EvmeDex 7 behaviour
            if(Unans || !textValue.IsAnswered)
				return TrueFalseValue.Unanswered;
			return new TrueFalseValue(string.IsNullOrEmpty(textValue.Value));
		}
		public TrueFalseValue LogicalOR(TrueFalseValue trueFalseValue, TrueFalseDelegate trueFalseDelegate)
		{
			if(Unans || !trueFalseValue.IsAnswered)
				return TrueFalseValue.Unanswered;

			if(!trueFalseValue.Value)
				return  trueFalseDelegate();
			else
				return trueFalseValue;
		}
		public TrueFalseValue LogicalAND(TrueFalseValue trueFalseValue, TrueFalseDelegate trueFalseDelegate)
		{ 
			if(Unans || !trueFalseValue.IsAnswered)
				return TrueFalseValue.Unanswered;

			if(trueFalseValue.Value)
				return trueFalseDelegate();
			else
				return trueFalseValue;
        }
        public void Add(TextEvaluator textEvaluator, string varName)
        {
            this.CurrentInterview.Add(textEvaluator, varName);
        }

        public void Clear(string varName)
		{
			this.CurrentInterview.Clear(varName);
		}
        public void Erase(string varName)
		{
			this.CurrentInterview.Erase(varName);
		}
        public void SetLimit(string varName, NumberValue numberValue)
        {
            this.CurrentInterview.SetLimit(varName, numberValue);
        }
        public void GrayVar(string varName, bool setting)
        {
            this.CurrentInterview.GrayVar(varName, setting);
        }
        public void HideVar(string varName, bool setting)
        {
            this.CurrentInterview.HideVar(varName, setting);
        }
        public void ConcealVar(string varName, bool setting)
        {
            this.CurrentInterview.ConcealVar(varName, setting);
        }
        public void OmitVar(string varName, bool setting)
        {
            this.CurrentInterview.OmitVar(varName, setting);
        }
        public void RequireVar(string varName)
        {
            this.CurrentInterview.RequireVar(varName);
        }
        public void SetError(TextValue errorText)
        {
            this.CurrentInterview.SetErrorText(errorText);
        }

        public void PushRpt(string dialogName, string format, string sort1, SortDirection sortDirection1, string sort2, SortDirection sortDirection2, string filter, bool sortFirst)
        {
            this.CurrentInterview.PushRpt(dialogName, format, sort1, sortDirection1, sort2, sortDirection2, filter, sortFirst);
        }
        public void PopRpt()
        {
            this.CurrentInterview.PopRpt();
        }
        public void IncRpt()
        {
            this.CurrentInterview.IncRpt();
        }
        public NumberValue TopRptNdx
        {
            get { return this.CurrentInterview.TopRptNdx; }
        }
        public NumberValue TopRptCnt
        {
            get { return this.CurrentInterview.TopRptCnt; }
        }
        public bool InRpt
        {
            get { return this.CurrentInterview.InRpt; }
        }
        private void AppendRepeatText(StringBuilder sb, string text, bool insertBeforeEndOfParagraph)
        {
            if (!string.IsNullOrEmpty(text))
                if (insertBeforeEndOfParagraph && sb.ToString().EndsWith("\r\n", StringComparison.Ordinal))
                    sb.Insert(sb.Length - 2, text);
                else
                    sb.Append(text);
        }
        public TextValue AppendResultInterRepeatText(TextValue textValue)
        {
            string str = this.CurrentInterview.GetRepeatPunctuation(
                false);
            if (string.IsNullOrEmpty(str) || !textValue.IsAnswered)
                return textValue;
            StringBuilder sb = new StringBuilder(textValue.Value);
            AppendRepeatText(sb,
                str,
                true);
            return new TextValue(sb.ToString());
        }
        public void AppendPreRepeatText(StringBuilder sb)
        {
            AppendRepeatText(sb,
                this.CurrentInterview.GetRepeatPunctuation(true),
                false);
        }
        public void AppendInterRepeatText(StringBuilder sb)
        {
            AppendRepeatText(sb,
                this.CurrentInterview.GetRepeatPunctuation(false),
                true);
        }
        public void AppendPostRepeatText(StringBuilder sb)
        {
            AppendRepeatText(sb,
                this.CurrentInterview.GetRepeatPunctuation(false),
                true);
        }
        public void PushScript(string varName, ScriptType scriptType)
        {
            this.CurrentInterview.PushScript(varName, scriptType);
        }
        public void PopScript()
        {
            this.CurrentInterview.PopScript();
        }
        public NumberValue AbsoluteValue(NumberValue numberValue)
        {
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Abs(numberValue.Value));
        }
		public NumberValue Age(DateValue dateValue)
		{
			return YearsFrom(new DateValue(DateTime.Today), dateValue);
		}
		public TrueFalseValue Answered(IValue val)
		{
			return this.CurrentInterview.Answered(val);
		}
		public TrueFalseValue Answered(string varName, NumberValue[] indices)
		{
			return this.CurrentInterview.Answered(varName, indices);
		}	
		public NumberValue Count(string varName, NumberValue[] indices)
		{
            return this.CurrentInterview.Count(varName, indices);
		}
        public DateValue DateOf(NumberValue day, NumberValue month, NumberValue year)
        {
            DateValue answer = DateValue.Unanswered;
            if (Unans || !day.IsAnswered || !month.IsAnswered ||
                !year.IsAnswered)
                return answer;
            try
            {
                answer = new DateValue((int)year.Value, (int)month.Value, (int)day.Value);
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new EvmeDexIntrinsicException(
                    "Using the DATE OF function will create an invalid date. The first parameter must be in the range 1-31, the second 1-12, the third 1-9999, and the resulting date must be an actual calendar day.",
                    e);
            }
            return answer;
        }
		public NumberValue DayOf(DateValue dateValue)
		{
            if (Unans || !dateValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(dateValue.Value.Day);
        }
        public NumberValue DayOfWeek(DateValue dateValue)
        {
            if (Unans || !dateValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue((int)dateValue.Value.DayOfWeek + 1);
        }
        public NumberValue DaysFrom (DateValue dateValue1, DateValue dateValue2)
        {
            if (Unans || !dateValue1.IsAnswered || !dateValue2.IsAnswered)							
                return NumberValue.Unanswered;
            return new NumberValue(Math.Abs((dateValue1.Value - dateValue2.Value).Days));
        }			
		public TextValue First(TextValue textValue, NumberValue numberValue)
		{
			if(Unans || !textValue.IsAnswered || !numberValue.IsAnswered)
				return TextValue.Unanswered;
			if (string.IsNullOrEmpty(textValue.Value) || numberValue.Value <= 0.0)
				return new TextValue(string.Empty);
            return new TextValue(textValue.Value.Substring(0, Math.Min(textValue.Value.Length, (int)numberValue.Value)));
		}
		public TextValue Format<T>(T value, TextValue textValue) where T : IValue
		{
            if (Unans || !value.IsAnswered || !textValue.IsAnswered)
                return TextValue.Unanswered;
			string[] varNames = { textValue.Value };
            int[] indices = new int[] { };
			return new TextValue(this.CurrentInterview.FormatValue<T>(value, varNames, indices));
		}
		public NumberValue Integer(TextValue textValue)
		{
            if (Unans || !textValue.IsAnswered)
                return NumberValue.Unanswered;
			int n;
			int i = 0;

			string text = textValue.Value;
			while (i < text.Length && char.IsWhiteSpace(text, i))
				i++;
			int j = i;
			if (j < text.Length && text[j] == '-')
				j++;
			if (j < text.Length && char.IsDigit(text, j))
            {
                while (j < text.Length && char.IsDigit(text, j))
                    j++;
				n = int.Parse(text.Substring(i, j - i));
            }
            else
                n = 0;
            return new NumberValue(n);
		}
		public TextValue Last(TextValue textValue, NumberValue numberValue)
		{
			if(Unans  || !textValue.IsAnswered || !numberValue.IsAnswered)
				return TextValue.Unanswered;

			if (string.IsNullOrEmpty(textValue.Value) || numberValue.Value <= 0.0)
				return new TextValue(string.Empty);
			int n = Math.Min(textValue.Value.Length, (int)numberValue.Value);
            return new TextValue(textValue.Value.Substring(textValue.Value.Length - n, n));
		}
		public NumberValue Length(TextValue textValue)
		{
			if (Unans || !textValue.IsAnswered)
				return NumberValue.Unanswered;
            return (NumberValue) textValue.Value.Length;
		}
		public NumberValue Max(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Max(numberValue1.Value, numberValue2.Value));
		}
		public TextValue Mid(TextValue textValue, NumberValue numberValue1, NumberValue numberValue2)
		{
			if (Unans || !textValue.IsAnswered || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
				return TextValue.Unanswered;
            int startPos = (int)numberValue1.Value - 1;
			int len = textValue.Value.Length;
			if (startPos < 0 || startPos >= len)
				return new TextValue(string.Empty);
			int count = (int)numberValue2.Value;
			if (len < startPos + count)
                count = len - startPos;
			return new TextValue(count <= 0 ? string.Empty : textValue.Value.Substring(startPos, count));
		}
		public NumberValue Min(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Min(numberValue1.Value, numberValue2.Value));
		}
		public NumberValue MonthOf(DateValue dateValue)
		{
            if (Unans || !dateValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(dateValue.Value.Month);
		}
		public NumberValue MonthsFrom(DateValue dateValue1, DateValue dateValue2)
		{
            if (Unans || !dateValue1.IsAnswered || !dateValue2.IsAnswered)
                return NumberValue.Unanswered;

			DateTime d1 = dateValue1.Value > dateValue2.Value ? dateValue2.Value : dateValue1.Value;
			DateTime d2 = dateValue1.Value > dateValue2.Value ? dateValue1.Value : dateValue2.Value;
			int months = d2.Month - d1.Month;
			if(d2.Day < d1.Day)
				months--;
			int years = d2.Year - d1.Year;
			months += 12 * years;
			return new NumberValue(months);
		}
		public TextValue Other(string varName, NumberValue[] indices)
		{
            return this.CurrentInterview.Other(varName, indices);			
		}
		public NumberValue Position(TextValue textValue1, TextValue textValue2, 
            TrueFalseValue trueFalseValue)
		{
            if (Unans || !textValue1.IsAnswered || !textValue2.IsAnswered ||
                !trueFalseValue.IsAnswered)
                return NumberValue.Unanswered;
            int n;
            if (trueFalseValue.Value)
                n = string.IsNullOrEmpty(textValue2.Value) ? 
                    -1 : textValue1.Value.LastIndexOf(
                        textValue2.Value, StringComparison.CurrentCultureIgnoreCase);
            else
                n = string.IsNullOrEmpty(textValue2.Value) ?
                    -1 : textValue1.Value.IndexOf(textValue2.Value,
                        StringComparison.CurrentCultureIgnoreCase);
            return new NumberValue(n >= 0 ? n + 1 : 0);
		}
		public NumberValue Power(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
			return new NumberValue(Math.Pow(numberValue1.Value, numberValue2.Value));
		}
        public NumberValue Exp(NumberValue numberValue)
        {
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Exp(numberValue.Value));
        }
        public NumberValue Ln(NumberValue numberValue)
		{
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Log(numberValue.Value));
		}
		public NumberValue Log(NumberValue numberValue)
		{
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Log10(numberValue.Value));
		}
		public NumberValue Sqrt(NumberValue numberValue)
		{
			if(Unans || !numberValue.IsAnswered)
				return NumberValue.Unanswered;
			return new NumberValue(Math.Sqrt(numberValue.Value));
		}
		public NumberValue Floor(NumberValue numberValue)
		{
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Floor(numberValue.Value));
		}
        public NumberValue Ceiling(NumberValue numberValue)
        {
            if (Unans || !numberValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(Math.Ceiling(numberValue.Value));
        }
        private static double rate_guess(double rate, double pv, double pmt, double periods, double fv, double type)
        {
            double factor = Math.Pow(1.0 + rate, periods);
            return fv + pv * factor + pmt * ((1.0 + rate * type) / rate) * (factor - 1.0);
        }

        private static double run_guess_rate(double pv, double pmt, double periods, double fv, double type)
        {
            bool converged, halve;
            double f_start, f_trial, f_new;
            double quadA, quadB, quadC, disc;
            double x_first, x_second, f_first, f_second;
            double x_neg = 0.0, f_neg = 0.0, x_pos = 0.0, f_pos = 0.0;
            double rate = 0.0;
            double cval;
            int i = 0;

            const int maxitr = 1000;

            if (pmt == 0.0)
            {
                rate = Math.Pow(-fv / pv, 1.0 / periods) - 1.0;
            }
            else
            {
                if (pv != 0.0 || type != 0.0)
                    cval = type;
                else
                    cval = 1.0;

                quadA = pmt * periods * cval * (1.0 - periods) - pv * periods * (1.0 + periods);
                quadB = pmt * periods * (1.0 - periods) - 2 * periods * (pmt * cval + pv);
                quadC = -2 * (fv + pmt * periods + pv);

                disc = Math.Pow(quadB, 2.0) - 4 * quadA * quadC;

                if (disc < 0)
                {
                    rate = Math.Pow(-1.0, .5);
                }
                else
                {
                    if ((x_first = (-quadB + Math.Sqrt(disc)) / (2.0 * quadA)) <= 0)
                        x_first = (-quadB - Math.Sqrt(disc)) / (2.0 * quadA);

                    x_second = x_first * 2;
                    f_first = rate_guess(x_first, pv, pmt, periods, fv, type);
                    f_second = rate_guess(x_second, pv, pmt, periods, fv, type);

                    if (f_first > 0 && f_second > 0 || f_first < 0 && f_second < 0)
                    {
                        if (Math.Abs(f_first) < Math.Abs(f_second))
                        {
                            halve = true; rate = x_first; f_start = f_first;
                        }
                        else
                        {
                            halve = false; rate = x_second; f_start = f_second;
                        }

                        if (f_start < 0)
                        {
                            x_neg = rate; f_neg = f_start;
                        }
                        else
                        {
                            x_pos = rate; f_pos = f_start;
                        }

                        while (true)
                        {
                            if (halve)
                                rate /= 2.0;
                            else
                                rate *= 2.0;

                            f_trial = rate_guess(rate, pv, pmt, periods, fv, type);

                            if (f_start > 0 && f_trial > 0)
                                continue;

                            if (!(f_start < 0) || !(f_trial < 0))
                                break;
                        }
                        if (!(f_trial <= double.MaxValue) || !(f_trial >= double.MinValue))
                            return f_trial;

                        if (f_start < 0)
                        {
                            x_pos = rate; f_pos = f_trial;
                        }
                        else
                        {
                            x_neg = rate; f_neg = f_trial;
                        }
                    }
                    else if (f_first < 0)
                    {
                        x_neg = x_first;
                        f_neg = f_first;
                        x_pos = x_second;
                        f_pos = f_second;
                    }
                    else
                    {
                        x_neg = x_second;
                        f_neg = f_second;
                        x_pos = x_first;
                        f_pos = f_first;
                    }

                    converged = false;
                    do
                    {
                        rate = (x_pos + x_neg) / 2.0;

                        f_new = rate_guess(rate, pv, pmt, periods, fv, type);

                        if (Math.Abs(f_new) < RUN_RATE_EPSILON)
                        {
                            converged = true;
                        }
                        else if (f_new < 0.0)
                        {
                            if (f_new > f_neg)
                            {
                                x_neg = rate; f_neg = f_new;
                            }
                        }
                        else if (f_new < f_pos)
                        {
                            x_pos = rate; f_pos = f_new;
                        }

                        i++;

                        if (i >= maxitr)
                            return double.PositiveInfinity;
                    } while (!converged);
                }
            }

            return rate;
        }

        public NumberValue FutureValue(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5)
        {
			if (Unans || !numberValue1.IsAnswered || !numberValue2.IsAnswered || !numberValue3.IsAnswered || !numberValue4.IsAnswered || !numberValue5.IsAnswered)
				return NumberValue.Unanswered;

            double Rate = numberValue1.Value;
            double periods = numberValue2.Value;
            double pmt = numberValue3.Value;
            double Pv = numberValue4.Value;
            double Type = numberValue5.Value;
            
            double outNum = 0.0;

            double v = Rate;

            double a = Pv;

            double j = periods;

            double xRate = pmt;

            if (Type != 0)

                Type = 1;

            if (v > 0)

            {

                outNum = -xRate * ((1 + v * Type) / v) * (Math.Pow(1 + v, j) - 1) - a * Math.Pow(1 + v, j);

            }

            else

            {

                outNum = -(xRate * j + a);

            }

            return new NumberValue(outNum);

        }

		public NumberValue PresentValue(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered || !numberValue3.IsAnswered ||
                !numberValue4.IsAnswered || !numberValue5.IsAnswered)
				return NumberValue.Unanswered;

            double Rate = numberValue1.Value;
            double periods = numberValue2.Value;
            double pmt = numberValue3.Value;
            double Pv = numberValue4.Value;
            double Type = numberValue5.Value;

            double outNum = 0.0;

            double v = Rate;

            double p = pmt;

            double a = Pv;

            double j = periods;

            double xType = Type;


            if (xType != 0)

                xType = 1;


            if (v > 0)

            {

                outNum = (-p * ((1 + v * xType) / v) * (Math.Pow(1 + v, j) - 1) - a) / Math.Pow(1 + v, j);

            }

            else

            {

                outNum = -(p * j + a);

            }

            return new NumberValue(outNum);

        }

		public NumberValue Rate(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered || !numberValue3.IsAnswered ||
                !numberValue4.IsAnswered || !numberValue5.IsAnswered)
				return NumberValue.Unanswered;


			double Periods = numberValue1.Value;
			double PMT = numberValue2.Value;
			double PV = numberValue3.Value;
			double FV = numberValue4.Value;
			double Type = numberValue5.Value;
			
			double Num = 0.0;
			
				//local variables
				double v; //pv
				double p; //pmt
				double a; //periods
				double j; //fv
				double xType;
				
				v = PV;
				p = PMT;
				a = Periods;
				j = FV;
				xType = Type;
				if (xType != 0)
					xType = 1;
				
					Num = run_guess_rate(v, p, a, j, xType);
					
			if (!(Num <= double.MaxValue) || !(Num >= double.MinValue))
			{
				return NumberValue.Unanswered;
			}			
				
				return new NumberValue(Num);
		}
            

		public NumberValue Term(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered || !numberValue3.IsAnswered ||
                !numberValue4.IsAnswered || !numberValue5.IsAnswered)
				return NumberValue.Unanswered;


			double Rate = numberValue1.Value;
			double PMT = numberValue2.Value;
			double PV = numberValue3.Value;
			double FV = numberValue4.Value;
			double Type = numberValue5.Value;
			
			double Num = 0;
			
				//local variables
				double v; //rate
				double p; //pv
				double a; //pmt
				double j; //fv
				double xType;
				
				v = Rate;
				p = PV;
				a = PMT;
				j = FV;
				xType = Type;
				
				if (xType != 0)
				
				xType = 1;
				
				
				if (v > 0)
				
				{
				
				Num = System.Math.Log((a * (1 + v * xType) / v - j) / (a * (1 + v * xType) / v + p)) / System.Math.Log(v + 1);
				
				}
				
				else if (a > 0)
				
				{
				
				Num = -((j + p) / a);
				
				}

				else
				
				{
				
				return NumberValue.Unanswered;
				
				}
					
			return new NumberValue(Num);

		}
            

		public NumberValue Payment(NumberValue numberValue1, NumberValue numberValue2, NumberValue numberValue3, NumberValue numberValue4, NumberValue numberValue5)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered || !numberValue3.IsAnswered ||
                !numberValue4.IsAnswered || !numberValue5.IsAnswered)
				return NumberValue.Unanswered;

			double Rate = numberValue1.Value;
			double periods = numberValue2.Value;
			double pv = numberValue3.Value;
			double fv = numberValue4.Value;
			double type = numberValue5.Value;
			
			double Num = 0;

				//local variables
				double v; //rate
				double p; //periods
				double a; //pv
				double j; //fv
				double xType;
				
				v = Rate;
				p = periods;
				a = pv;
				j = fv;
				xType = type;
				
				if (xType != 0)
				
				xType = 1;
				
				
				if (v > 0 && p > 0 && xType >= 0)
				
				{
				
				Num = (-a * System.Math.Pow(1 + v, p) - j) / ((1 + v * xType) / v * (System.Math.Pow(1 + v, p) - 1));
				
				}
				
				else if (p > 0)
				
				{
				
				Num = -(j + a) / p;
				
				}

				else
				
				{
				
				return NumberValue.Unanswered;
				
				}
					
			return new NumberValue(Num);
            
		}

        private double fmod(double x, double y)
        {
            double ret = Math.IEEERemainder(x, y);

            if (!double.IsNaN(ret) && ret != 0.0)

            {

                if (x >= 0.0)

                {

                    if (ret < 0.0)

                        ret += Math.Abs(y);

                }

                else

                {

                    if (ret > 0.0)

                        ret -= Math.Abs(y);

                }

            }

            return ret;
            
        }


		public NumberValue Remainder(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(fmod(numberValue1.Value, numberValue2.Value));
		}
		public TextValue Replace(TextValue textValue1, TextValue textValue2, TextValue textValue3,
            NumberValue numberValue)
		{
			if(Unans || !textValue1.IsAnswered || !textValue2.IsAnswered ||
                !textValue3.IsAnswered || !numberValue.IsAnswered)
				return TextValue.Unanswered;
			string inStr = NormalizeBreaks(textValue1.Value, true);
			string strPart = UnescapeTokens(textValue2.Value);
            string replStr = UnescapeTokens(textValue3.Value);
			StringBuilder stringBuilder = new StringBuilder();
			int previousPostion, position;
			int i = 0;
			previousPostion = 0;
			position = inStr.IndexOf(strPart, StringComparison.CurrentCultureIgnoreCase);
			while (i < (int)numberValue.Value && position >= 0)
			{
				stringBuilder.Append(inStr.Substring(previousPostion, 
					(position - previousPostion)));
				stringBuilder.Append(replStr);
                previousPostion = position + strPart.Length;
                position = previousPostion < inStr.Length ?
                    inStr.IndexOf(strPart, previousPostion, StringComparison.CurrentCultureIgnoreCase) : -1;
				i++;
			}
			if (inStr.Length > previousPostion)
				stringBuilder.Append(inStr.Substring(previousPostion, inStr.Length - previousPostion));
			return new TextValue(NormalizeBreaks(stringBuilder.ToString(), false));
		}
		public NumberValue Round(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(NumberValue.FudgeDouble(numberValue1.Value, (int)numberValue2.Value, true));
		}
		public TextValue Selection(string varName, NumberValue[] indices, NumberValue numberValue)
		{
			return this.CurrentInterview.Selection(varName, indices, numberValue);			
		}
		public TextValue Space(TextValue textValue1, TextValue textValue2)
		{
			if(Unans)
				return TextValue.Unanswered;
			if(!textValue1.IsAnswered)
				return new TextValue(string.Empty);
			if(!textValue2.IsAnswered)
			{
				Unans = true;
				return TextValue.Unanswered;
			}
			return new TextValue(NormalizeBreaks(NormalizeBreaks(textValue1.Value, true) + UnescapeTokens(textValue2.Value), false));
		}
		public TextValue Strip(TextValue textValue1, TextValue textValue2, TrueFalseValue trueFalseValue1, TrueFalseValue trueFalseValue2)
		{
            if (Unans || !textValue1.IsAnswered || !textValue2.IsAnswered ||
                !trueFalseValue1.IsAnswered || !trueFalseValue2.IsAnswered)
                return TextValue.Unanswered;
            string inStr = NormalizeBreaks(textValue1.Value, true);
            int start, end;
            start = 0;
            end = inStr.Length;
			if(string.IsNullOrEmpty(inStr))
                inStr = string.Empty;
            else
            {
                string escapedStripChars = UnescapeTokens(textValue2.Value);
                if (trueFalseValue1.Value)	// left
                {
                    while (start < end && escapedStripChars.IndexOf(
                        inStr.Substring(start,1), StringComparison.CurrentCultureIgnoreCase) != -1)
                        start++;
                }
                if (trueFalseValue2.Value)	// right
                {
                    while (end > start && escapedStripChars.IndexOf(
                        inStr.Substring(end - 1, 1), StringComparison.CurrentCultureIgnoreCase) != -1)
                        end--;
                }
                inStr = NormalizeBreaks(inStr.Substring(start, end - start), false);
            }
			return new TextValue(inStr);
		}
		public TextValue Trim(TextValue textValue)
		{
			return Strip(textValue, new TextValue(@" \t\l"), TrueFalseValue.True, TrueFalseValue.True);
		}
		public NumberValue SumNum(string varName, NumberValue[] indices)
		{
			return this.CurrentInterview.SumNum(varName, indices);			
		}
		public DateValue Today()
		{
			if(Unans)
				return DateValue.Unanswered;
			return new DateValue(DateTime.Today);
		}
		public NumberValue Truncate(NumberValue numberValue1, NumberValue numberValue2)
		{
            if (Unans || !numberValue1.IsAnswered ||
                !numberValue2.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(NumberValue.FudgeDouble(numberValue1.Value, (int)numberValue2.Value, false));
        }
        public MultipleChoiceValue Union(string varName1, NumberValue[] indices1, string varName2, NumberValue[] indices2)
		{
            if (Unans)
                return MultipleChoiceValue.Unanswered;
            this.CurrentInterview.IncludeVar(varName1, Interview.VariableIncludeMode.ExpressionMerge);		
			MultipleChoiceValue m1 = this.CurrentInterview.GetVarValueImpl<MultipleChoiceValue>(varName1,
                false, indices1);
            this.CurrentInterview.IncludeVar(varName2, Interview.VariableIncludeMode.ExpressionMerge);
            MultipleChoiceValue m2 = this.CurrentInterview.GetVarValueImpl<MultipleChoiceValue>(varName2,
                false, indices2);
            if (!m2.IsAnswered)
                return MultipleChoiceValue.Unanswered;
            if (!m1.IsAnswered)
                return m2;
			List<string> union = new List<string>(m1.Choices);
			foreach(string s in m2.Choices)
			{
				if(!union.Contains(s))
					union.Add(s);
			}
            return new MultipleChoiceValue(union.ToArray());
        }
        public T Value<T>(string varName, NumberValue[] indices, T value) where T : IValue
		{
			if(Unans)
				return default(T);
			T val = this.CurrentInterview.GetVarValueImpl<T>(varName, false, indices);
			if(val.IsAnswered)
				return val;
			else
			{
				if(!value.IsAnswered)
					Unans = true;
				return value;
			}
		}
		public NumberValue YearOf(DateValue dateValue)
		{
            if (Unans || !dateValue.IsAnswered)
                return NumberValue.Unanswered;
            return new NumberValue(dateValue.Value.Year);            
		}
		public NumberValue YearsFrom(DateValue dateValue1, DateValue dateValue2)
		{
            if (Unans || !dateValue1.IsAnswered || !dateValue2.IsAnswered)
                return NumberValue.Unanswered;
            DateTime d1 = dateValue1.Value > dateValue2.Value ?
                dateValue2.Value : dateValue1.Value;
            DateTime d2 = dateValue1.Value > dateValue2.Value ?
                dateValue1.Value : dateValue2.Value;
			int years = d2.Year - d1.Year;
			if(d2.Month < d1.Month || (d2.Month == d1.Month && d2.Day < d1.Day))
				years--;
			return new NumberValue(years);
		}
		public NumberValue Zero(NumberValue numberValue)
		{
			if(Unans)
				return NumberValue.Unanswered;
            if (numberValue.IsAnswered)
				return numberValue;
            return new NumberValue(0);
		}
		private string NormalizeBreaks(string text, bool normalize)
		{
			if (normalize)
				return text.Replace("¶\r\n", "\u2029").Replace("\r\n", "\u2028").Replace('\r', '\u2028').Replace('\n', '\u2028');
            else
                return text.Replace("\u2029", "¶\r\n").Replace("\u2028", "\r\n");
		}
		
		private string UnescapeTokens(string text)
		{
			StringBuilder out_str = new StringBuilder(text.Length);
			int inP = 0;
			
			while (inP < text.Length) 
			{
				if (text[inP] == '\\' && inP < (text.Length - 1)) 
				{
					switch (char.ToLower(text[inP+1])) 
					{
					case '\\':
						out_str.Append('\\');
						inP += 2;
						break;
      
					case 'h':
						out_str.Append('\xad');
						inP += 2;
						break;

					case 'l':
						out_str.Append('\u2028');
						inP += 2;
						break;

					case 'p':
						out_str.Append('\u2029');
						inP += 2;
						break;

					case 's':
						out_str.Append('\xa0');
						inP += 2;
						break;

					case 't':
						out_str.Append('\t');
						inP += 2;
						break;
					
					default:
						out_str.Append(text[inP ++]);
						break;
					}
				} 
				else 
					out_str.Append(text[inP ++]);
			}
			return(out_str.ToString());
		}

    }
}
