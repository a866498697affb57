using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Xml;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Security.Cryptography;

namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {
	
	/// <summary>
	/// Represents an editable syntax language definition.
	/// </summary>
	public class DynamicSyntaxLanguage : MergableSyntaxLanguage, IMergableLexicalParser {

		public static Assembly DefaultSyntaxLanguageAssembly;
		private LexicalMacroCollection lexicalMacros;
		private Type lexicalStateIDType;
		private Type tokenIDType;
		private DynamicSyntaxLanguageXmlLoadInfo xmlLoadInfo;
		private bool secure = true;

		/// <summary>
		/// Constructor designed for the designer; should not be used in code.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DynamicSyntaxLanguage() : this("{Unknown}", false) {
		}
		
		/// <summary>
		/// Constructor designed for the designer; should not be used in code.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public DynamicSyntaxLanguage(System.ComponentModel.IContainer container) : this() {
			container.Add(this);
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DynamicSyntaxLanguage"/>. 
		/// </summary>
		/// <param name="key">The key for the language.</param>
		/// <param name="secure">Whether the language is secured.</param>
		public DynamicSyntaxLanguage(string key, bool secure) : this(key) {
			this.secure = secure;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DynamicSyntaxLanguage"/> from an XML definition embedded in an assembly.
		/// </summary>
		/// <param name="assembly">The <see cref="Assembly"/> that contains the definition.</param>
		/// <param name="manifestResourceName">The name of the manifest resource holding the definition.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		protected DynamicSyntaxLanguage(Assembly assembly, string manifestResourceName, int encryptionKey) : this() {
			Stream stream = assembly.GetManifestResourceStream(manifestResourceName);
			if (stream == null) throw new FileNotFoundException("The dynamic language XML definition '" + manifestResourceName + "' was not found.");
			try {
				// Passing this as the target makes the serializer fill the instance being
				// constructed rather than return a separate language.
				LoadFromXmlInternal(null, stream, encryptionKey, this);
			}
			finally {
				stream.Close();
			}
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DynamicSyntaxLanguage"/>.
		/// </summary>
		/// <remarks>This constructor handles the common initialization tasks for constructors above.</remarks>
		/// <param name="key">The key for the language.</param>
		private DynamicSyntaxLanguage(string key) : base(key) {
		
			// Macros are created before the default state so that patterns in that state can
			// reference them.
			this.lexicalMacros = new LexicalMacroCollection(this);
			
			// Create a default lexical state
			this.LexicalStates.Add(new DynamicLexicalState(0, "DefaultState"));
			// The state added just above is the only state so far, so index zero is always it.
			this.DefaultLexicalState = this.LexicalStates[0];
			// If the collection has no "DefaultStyle" yet, this may leave the default state
			// without a style, which Validate later rejects.
			this.DefaultLexicalState.DefaultHighlightingStyle = this.HighlightingStyles["DefaultStyle"];

			// Mark language as updating since we never fully validate during the initialization
			//   procedure
			this.IsUpdating = true;
		}
		
		/// <summary>
		/// Returns the default token lexical parse data for a given lexical state.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader"/> object used to access the text being parsed.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState"/> instance being parsed in.</param>
		/// <returns>The <see cref="ITokenLexicalParseData"/> that wraps the lexical state.</returns>
		ITokenLexicalParseData IMergableLexicalParser.GetLexicalStateDefaultTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState) {
			// Ignore a single character
			reader.Read();

			// Build and return basic "fallback" lexical parse data...wraps the lexical state
			return new LexicalStateTokenLexicalParseData(lexicalState);
		}

		/// <summary>
		/// Returns the next merged token lexical parse data.
		/// </summary>
		/// <param name="reader">An <see cref="ITextBufferReader"/> object used to access the text being parsed.</param>
		/// <param name="lexicalState">The <see cref="ILexicalState"/> instance being parsed in.</param>
		/// <param name="lexicalParseData">The <see cref="ITokenLexicalParseData"/> for the token being parsed.</param>
		/// <returns>A <see cref="MatchType"/> representing the condition of the parse.</returns>
		MatchType IMergableLexicalParser.GetNextTokenLexicalParseData(ITextBufferReader reader, ILexicalState lexicalState, ref ITokenLexicalParseData lexicalParseData) {
			if (lexicalState is DynamicLexicalState) {
				LexicalPattern lexicalPattern;
				// The matched pattern is only meaningful when the match type is not None;
				// lexicalParseData is left unchanged otherwise.
				MatchType matchType = ((DynamicLexicalState)lexicalState).Match(reader, out lexicalPattern);
				if (matchType != MatchType.None) lexicalParseData = new LexicalPatternTokenLexicalParseData(lexicalPattern);
				return matchType;
			}
			else throw new ArgumentException("A DynamicSyntaxLanguage can only contain lexical states of type DynamicLexicalState.");
		}
		
		/// <summary>
		/// Returns a stream that represents an embeddable resource.
		/// </summary>
		/// <param name="path">The fully qualified path.</param>
		/// <returns>A stream that represents an embeddable resource.</returns>
		private static Stream GetEmbeddedResourceStream(string path) {
			// Only paths of the form "Assembly, Resource.Name" are treated as embedded resources;
			// anything without a comma returns null.
			if (path.IndexOf(",") != -1) {
				
				// Handle absolute paths
				string[] parts = path.Split(new char[]{','});
				// A path with more than one comma is not split further and falls through to null.
				if (parts.Length == 2) {
					foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
						// The trailing comma in the comparison stops "Foo" from matching an
						// assembly named "FooBar"; comparison is case-insensitive.
						if (assembly.FullName.ToLower().StartsWith(parts[0].Trim().ToLower() + ",")) return assembly.GetManifestResourceStream(parts[1].Trim());
					}
					
					// Assembly not loaded, try to load it
					Assembly loadedAssembly = null;
					try {
						loadedAssembly = Assembly.Load(parts[0]);
					}
					catch (FileNotFoundException) {
					}
					if (loadedAssembly != null) return loadedAssembly.GetManifestResourceStream(parts[1].Trim());
				}
			}
			// Null tells callers that the path named no resource, so they can report a not-found
			// error.
			return null;
		}
		
		/// <summary>
		/// Loads the language from XML.
		/// </summary>
		/// <param name="designerHost">The current <see cref="IDesignerHost"/> or a null reference if in runtime.</param>
		/// <param name="stream">The <see cref="Stream"/> to load from.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		/// <param name="targetLanguage">The target <see cref="DynamicSyntaxLanguage"/> to deserialize into, or a null reference.</param>
		/// <returns>The new <see cref="DynamicSyntaxLanguage"/> object.</returns>
		public static DynamicSyntaxLanguage LoadFromXmlInternal(IDesignerHost designerHost, Stream stream, int encryptionKey, DynamicSyntaxLanguage targetLanguage) {
			// The file name is only known for a FileStream; embedded resources and memory streams
			// pass null, so relative child paths cannot be derived from them.
			string filename = null;
			
			// Check for a file stream
			if (stream is FileStream) filename = ((FileStream)stream).Name;

			// Decrypt if necessary to a memory stream
			MemoryStream memoryStream = new MemoryStream();
			// The whole input is read as text first because a ciphertext can only be decrypted as
			// one string; the result is re-encoded into a memory stream so the XML reader sees
			// plain XML either way.
			string xml = new StreamReader(stream).ReadToEnd();
			// A key of zero means the stream already holds plain XML, so any nonzero key,
			// including a negative one, triggers decryption here.
			if (encryptionKey != 0) xml = new CryptoHelper().DecryptString(xml, encryptionKey);
			StreamWriter sw = new StreamWriter(memoryStream);
			sw.Write(xml);
			sw.Flush();
			memoryStream.Position = 0;
			
			// Load
			XmlTextReader reader = new XmlTextReader(memoryStream);
			// Clearing the resolver stops the reader from fetching external entities or DTDs named
			// in the definition.
			reader.XmlResolver = null;
			DynamicSyntaxLanguageXmlSerializer serializer = new DynamicSyntaxLanguageXmlSerializer();
			// Only the first deserialized object is returned; when targetLanguage is given the
			// serializer fills that instance instead of creating a new one.
			return (DynamicSyntaxLanguage)serializer.Deserialize(designerHost, reader, filename, targetLanguage)[0];
		}
		
		/// <summary>
		/// Resolves any found xml load info into an actual object for a given <see cref="LexicalPatternGroup"/>
		/// </summary>
		private void ResolveLexicalPatternGroupXmlLoadInfo(LexicalPatternGroup lexicalPatternGroup) {
			if (lexicalPatternGroup == null) return;
			// The load info is read before being cleared at the end, so this method must run only
			// once per group; calling it again would dereference null.
			LexicalPatternGroupXmlLoadInfo xmlLoadInfo = lexicalPatternGroup.XmlLoadInfo;
			
			// Handle highlighting style
			if (xmlLoadInfo.HighlightingStyleKey != null) {
				if (!this.HighlightingStyles.Contains(xmlLoadInfo.HighlightingStyleKey)) throw new InvalidLanguageDefinitionException(string.Format("The highlighting style '{0}' was referenced in lexical pattern group '{1}' however it was not found in the language '{2}'.", xmlLoadInfo.HighlightingStyleKey, lexicalPatternGroup.TokenKey, this.Key));
				lexicalPatternGroup.HighlightingStyle = this.HighlightingStyles[xmlLoadInfo.HighlightingStyleKey];
			}
			else lexicalPatternGroup.HighlightingStyle = lexicalPatternGroup.LexicalState.DefaultHighlightingStyle;
			
			// Handle brackets
			if (lexicalPatternGroup.XmlLoadInfo.StartBracketKey != null && lexicalPatternGroup.XmlLoadInfo.EndBracketKey != null) throw new InvalidLanguageDefinitionException(string.Format("The lexical pattern group '{0}' may only specify a start or an end bracket in the language '{1}'.", lexicalPatternGroup.TokenKey, this.Key));
			// A bracket key naming a group not in the same state is ignored rather than reported.
			if (lexicalPatternGroup.XmlLoadInfo.StartBracketKey != null && lexicalPatternGroup.LexicalState.LexicalPatternGroups.Contains(lexicalPatternGroup.XmlLoadInfo.StartBracketKey)) lexicalPatternGroup.StartBracket = lexicalPatternGroup.LexicalState.LexicalPatternGroups[lexicalPatternGroup.XmlLoadInfo.StartBracketKey];
			if (lexicalPatternGroup.XmlLoadInfo.EndBracketKey != null && lexicalPatternGroup.LexicalState.LexicalPatternGroups.Contains(lexicalPatternGroup.XmlLoadInfo.EndBracketKey)) lexicalPatternGroup.EndBracket = lexicalPatternGroup.LexicalState.LexicalPatternGroups[lexicalPatternGroup.XmlLoadInfo.EndBracketKey];
			
			// End info
			lexicalPatternGroup.XmlLoadInfo = null;
		}

		/// <summary>
		/// Resolves any found xml load info into actual objects.
		/// </summary>
		/// <param name="loadedLanguages">The <see cref="SyntaxLanguage"/> objects loaded so far.</param>
		internal void ResolveXmlLoadInfo(SyntaxLanguageCollection loadedLanguages) {
			
			// Handle info for each lexical state
			foreach (DynamicLexicalState lexicalState in this.LexicalStates) {
				// Each state's load info is cleared at the end of its pass, so this method cannot
				// be run twice on the same language.
				LexicalStateXmlLoadInfo xmlLoadInfo = lexicalState.XmlLoadInfo;
				
				// Handle state transition
				if (xmlLoadInfo.StateTransitionFilename != null) {
					DynamicSyntaxLanguage language = null;
					
					// Are we embedded in the same language as a child?
					if (xmlLoadInfo.StateTransitionFilename.StartsWith(@"{") && xmlLoadInfo.StateTransitionFilename.EndsWith(@"}")) {
						// For "{Key}" the braces are stripped, giving "Key", which names a
						// language already in loadedLanguages.
						string languageKey = xmlLoadInfo.StateTransitionFilename.Substring(1, xmlLoadInfo.StateTransitionFilename.Length - 2);
						if (!loadedLanguages.Contains(languageKey)) throw new InvalidLanguageDefinitionException(string.Format("The child language '{0}' was not located.", languageKey));
						language = (DynamicSyntaxLanguage)loadedLanguages[languageKey];
					}
					else {
					
						// Locate and load file
						string filename = this.xmlLoadInfo.Path + lexicalState.XmlLoadInfo.StateTransitionFilename;
						XmlTextReader xmlTextReader = null;
						
						// Handle file-based path or embedded resource
						if (File.Exists(filename)) xmlTextReader = new XmlTextReader(filename);
						else {
							Stream stream = GetEmbeddedResourceStream(filename);
							if (stream != null) xmlTextReader = new XmlTextReader(stream);
							else throw new InvalidLanguageDefinitionException(string.Format("The child language file '{0}' was not located.", filename));
						}
						xmlTextReader.XmlResolver = null;
						
						// Load thanks to xmlTextReader
						try {
							DynamicSyntaxLanguageXmlSerializer serializer = new DynamicSyntaxLanguageXmlSerializer();
							language = (DynamicSyntaxLanguage)serializer.Deserialize(null, xmlTextReader, this.xmlLoadInfo.Path, null)[0];
						}
						finally {
							xmlTextReader.Close();
						}

						// Does language already exist?
						if (loadedLanguages.Contains(language.Key)) language = (DynamicSyntaxLanguage)loadedLanguages[language.Key];
						else loadedLanguages.Add(language);
					}
					
					// Handle specific linkages for child language
					language.BackColor = xmlLoadInfo.StateTransitionChildLanguageBackColor;
					
					// Do a final check to make sure the transition reference was valid
					if (!language.LexicalStates.Contains("DefaultState")) throw new InvalidLanguageDefinitionException(string.Format("A state transition to a lexical state '{0}' in the language '{1}' was made in an end scope in the language '{2}' however it was not found.", "DefaultState", language.Key, this.Key));
					// Adding the language to itself as a child is skipped, which happens when a
					// transition stays within this language.
					if (language != this && !ChildLanguages.Contains(language)) ChildLanguages.Add(language);
					
					// A direct state transition always enters the child language's "DefaultState".
					lexicalState.LexicalStateTransitionLexicalState = language.LexicalStates["DefaultState"];
				}
				
				// Handle highlighting style
				if (!this.HighlightingStyles.Contains(xmlLoadInfo.DefaultHighlightingStyleKey)) throw new InvalidLanguageDefinitionException(string.Format("The highlighting style '{0}' was referenced in lexical state '{1}' however it was not found in the language '{2}'.", xmlLoadInfo.DefaultHighlightingStyleKey, lexicalState.Key, this.Key));
				lexicalState.DefaultHighlightingStyle = this.HighlightingStyles[xmlLoadInfo.DefaultHighlightingStyleKey];
				
				// Handle child states
				foreach (string key in xmlLoadInfo.ChildStateKeys) {
					if (!this.LexicalStates.Contains(key)) throw new InvalidLanguageDefinitionException(string.Format("A child lexical state '{0}' was referenced in lexical state '{1}' however it was not found in the language '{2}'.", key, lexicalState.Key, this.Key));
					lexicalState.ChildLexicalStates.Add(this.LexicalStates[key]);
				}
				
				// Handle lexical scopes
				foreach (DynamicLexicalScope lexicalScope in lexicalState.LexicalScopes) {
					
					// Handle state transition
					if (lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey != null) {
						// Without a file name the transition targets a state of this same
						// language.
						DynamicSyntaxLanguage language = this;
						
						// Check for a specified language
						if (lexicalScope.XmlLoadInfo.StateTransitionFilename != null) {
							
							// Are we embedded in the same language as a child?
							if (lexicalScope.XmlLoadInfo.StateTransitionFilename.StartsWith(@"{") && lexicalScope.XmlLoadInfo.StateTransitionFilename.EndsWith(@"}")) {
								string languageKey = lexicalScope.XmlLoadInfo.StateTransitionFilename.Substring(1, lexicalScope.XmlLoadInfo.StateTransitionFilename.Length - 2);
								if (!loadedLanguages.Contains(languageKey)) throw new InvalidLanguageDefinitionException(string.Format("The child language '{0}' was not located.", languageKey));
								language = (DynamicSyntaxLanguage)loadedLanguages[languageKey];
							}
							else {
							
								// Locate and load file
								string filename = this.xmlLoadInfo.Path + lexicalScope.XmlLoadInfo.StateTransitionFilename;
								XmlTextReader xmlTextReader = null;
								
								// Handle file-based path or embedded resource
								if (File.Exists(filename)) xmlTextReader = new XmlTextReader(filename);
								else {
									Stream stream = GetEmbeddedResourceStream(filename);
									if (stream != null) xmlTextReader = new XmlTextReader(stream);
									else throw new InvalidLanguageDefinitionException(string.Format("The child language file '{0}' was not located.", filename));
								}
								xmlTextReader.XmlResolver = null;
								
								// Load thanks to xmlTextReader
								try {
									DynamicSyntaxLanguageXmlSerializer serializer = new DynamicSyntaxLanguageXmlSerializer();
									language = (DynamicSyntaxLanguage)serializer.Deserialize(null, xmlTextReader, this.xmlLoadInfo.Path, null)[0];
								}
								finally {
									xmlTextReader.Close();
								}

								// Does language already exist?
								if (loadedLanguages.Contains(language.Key)) language = (DynamicSyntaxLanguage)loadedLanguages[language.Key];
								else loadedLanguages.Add(language);
							}
						}
						
						// Handle specific linkages for child language
						language.BackColor = lexicalScope.XmlLoadInfo.StateTransitionChildLanguageBackColor;
						
						// Do a final check to make sure the transition reference was valid
						if (!language.LexicalStates.Contains(lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey)) throw new InvalidLanguageDefinitionException(string.Format("A state transition to a lexical state '{0}' in the language '{1}' was made in an end scope in the language '{2}' however it was not found.", lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey, language.Key, this.Key));
						if (language != this && !ChildLanguages.Contains(language)) ChildLanguages.Add(language);

						ILexicalState childLexicalState = language.LexicalStates[lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey];
						// The new end scope closes the child state using the pattern group given
						// in the transition load info.
						DynamicLexicalScope endLexicalScope = new DynamicLexicalScope();
						endLexicalScope.EndLexicalPatternGroup = lexicalScope.XmlLoadInfo.StateTransitionLexicalPatternGroup;

						lexicalScope.LexicalStateTransition = new LexicalScopeLexicalStateTransition(childLexicalState, endLexicalScope);
						// The transition's end group is resolved here because it belongs to no
						// state's group list and would otherwise keep its load info.
						ResolveLexicalPatternGroupXmlLoadInfo(((DynamicLexicalScope)lexicalScope.LexicalStateTransition.ChildLexicalScope).EndLexicalPatternGroup);
					}
					
					// Handle start/end pattern groups
					ResolveLexicalPatternGroupXmlLoadInfo(lexicalScope.StartLexicalPatternGroup);
					ResolveLexicalPatternGroupXmlLoadInfo(lexicalScope.EndLexicalPatternGroup);
					
					// Handle bracket highlight
					if (lexicalScope.XmlLoadInfo.BracketHighlight) {
						// Both groups must exist since each is given a reference to the other.
						if (lexicalScope.StartLexicalPatternGroup == null || lexicalScope.EndLexicalPatternGroup == null) throw new InvalidLanguageDefinitionException(string.Format("A scope in lexical state '{0}' in the language '{1}' was marked for bracket highlight however it did not contain both start and end pattern groups.", lexicalState.Key, this.Key));
						lexicalScope.StartLexicalPatternGroup.EndBracket = lexicalScope.EndLexicalPatternGroup;
						lexicalScope.EndLexicalPatternGroup.StartBracket = lexicalScope.StartLexicalPatternGroup;
					}

					// End info
					lexicalScope.XmlLoadInfo = null;
				}
	
				// Handle lexical pattern groups
				foreach (LexicalPatternGroup lexicalPatternGroup in lexicalState.LexicalPatternGroups) {
					// Scope groups are resolved above, so only standalone pattern groups remain
					// here.
					ResolveLexicalPatternGroupXmlLoadInfo(lexicalPatternGroup);
				}
	
				// End info
				lexicalState.XmlLoadInfo = null;
			}
			
			// Handle info for each trigger
			foreach (Trigger trigger in this.Triggers) {
				
				// Handle auto-replace triggers
				if (trigger is AutoReplaceTrigger) {
					AutoReplaceTrigger autoReplaceTrigger = (AutoReplaceTrigger)trigger;
					
					// Trigger state keys are checked only against this language, so a trigger
					// cannot name a child language's state.
					foreach (string key in autoReplaceTrigger.XmlLoadInfo.ValidLexicalStateKeys) {
						if (!this.LexicalStates.Contains(key)) throw new InvalidLanguageDefinitionException(string.Format("The lexical state '{0}' was referenced in trigger '{1}' however it was not found in the language '{2}'.", key, trigger.Key, this.Key));
						autoReplaceTrigger.ValidLexicalStates.Add(this.LexicalStates[key]);
					}

					// End info
					autoReplaceTrigger.XmlLoadInfo = null;
				}

				// Handle key press triggers
				if (trigger is KeyPressTrigger) {
					KeyPressTrigger keyPressTrigger = (KeyPressTrigger)trigger;
					
					foreach (string key in keyPressTrigger.XmlLoadInfo.ValidLexicalStateKeys) {
						if (!this.LexicalStates.Contains(key)) throw new InvalidLanguageDefinitionException(string.Format("The lexical state '{0}' was referenced in trigger '{1}' however it was not found in the language '{2}'.", key, trigger.Key, this.Key));
						keyPressTrigger.ValidLexicalStates.Add(this.LexicalStates[key]);
					}

					// End info
					keyPressTrigger.XmlLoadInfo = null;
				}
			}

			// Clearing IsUpdating last means the language is validated only once every reference
			// has been linked.
			this.xmlLoadInfo = null;
			this.IsUpdating = false;
		}
		
		/// <summary>
		/// Saves the language to XML.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to save to.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		private void SaveToXmlInternal(Stream stream, int encryptionKey) {
			// Negative keys are rejected on save, while the load path accepts any nonzero key.
			if (encryptionKey < 0) throw new ApplicationException("An encryption key greater than or equal to zero must be specified.");
			// A secured language cannot be saved as plain XML, so the DefinitionXml getter, which
			// saves with key zero, throws for it.
			if (secure && encryptionKey == 0) throw new ApplicationException("An encryption key greater than zero must be specified for secured languages.");

			using (MemoryStream memoryStream = new MemoryStream()) {
				XmlTextWriter textWriter = new XmlTextWriter(memoryStream, null);
				textWriter.Formatting = Formatting.Indented;
				// Indentation uses one tab character per level.
				textWriter.Indentation = 1;
				textWriter.IndentChar = (char)9;

				DynamicSyntaxLanguageXmlSerializer serializer = new DynamicSyntaxLanguageXmlSerializer();
				serializer.Serialize(this, textWriter);
				textWriter.Flush();

				// Encrypt
				memoryStream.Position = 0;
				// The serialized text is read back as a string so it can be encrypted as a whole
				// before writing.
				string xml = new StreamReader(memoryStream).ReadToEnd();
				if (encryptionKey != 0) xml = new CryptoHelper().EncryptString(xml, encryptionKey);
				
				// Write to output stream
				StreamWriter sw = new StreamWriter(stream);
				sw.Write(xml);
				sw.Flush();
			}
		}
		
		/// <summary>
		/// Sets whether the <see cref="DynamicSyntaxLanguage"/> is secured.
		/// </summary>
		/// <param name="value">The value to set for <see cref="Secure"/>.</param>
		internal void SetSecure(bool value) {
			this.secure = value;
		}
	
		/// <summary>
		/// Validates this language to ensure it is valid.
		/// </summary>
		private void Validate() {
			
			// Confirm the language includes the default style
			if (!this.HighlightingStyles.Contains("DefaultStyle")) throw new InvalidLanguageDefinitionException(string.Format("No 'DefaultStyle' highlighting style was found in the language '{0}'.", this.Key));
			
			// Confirm that there is a default lexical state
			if (this.DefaultLexicalState == null) throw new InvalidLanguageDefinitionException(string.Format("No 'DefaultLexicalState' was set in the language '{0}'.", this.Key));
			// The default state must be held by this language both in the collection and by its
			// own back reference.
			if (!this.LexicalStates.Contains(this.DefaultLexicalState) || this.DefaultLexicalState.Language != this) throw new InvalidLanguageDefinitionException(string.Format("The 'DefaultLexicalState' set for the language '{0}' must be a state within the language.", this.Key));
			
			// Validate each lexical state
			foreach (DynamicLexicalState lexicalState in this.LexicalStates)	{
				if (lexicalState.Language != this) throw new InvalidLanguageDefinitionException(string.Format("The state '{0}' must only be used in the language '{1}'.", lexicalState.Key, this.Key));
				if (lexicalState.DefaultHighlightingStyle == null) throw new InvalidLanguageDefinitionException(string.Format("No 'DefaultHighlightingStyle' was specified for the state '{0}' in the language '{1}'.", lexicalState.Key, this.Key));
				if (!this.HighlightingStyles.Contains(lexicalState.DefaultHighlightingStyle)) throw new InvalidLanguageDefinitionException(string.Format("The 'DefaultHighlightingStyle' specified for the state '{0}' in the language '{1}' must be contained in the language.", lexicalState.Key, this.Key));
				if (lexicalState.DefaultTokenKey == null) throw new InvalidLanguageDefinitionException(string.Format("No 'DefaultTokenKey' was specified for the state '{0}' in the language '{1}'.", lexicalState.Key, this.Key));
				// A state that jumps straight to another state cannot also match patterns or hold
				// child states.
				if (lexicalState.LexicalStateTransitionLexicalState != null) {
					if (lexicalState.LexicalPatternGroups.Count > 0) throw new InvalidLanguageDefinitionException(string.Format("The state '{0}' in the language '{1}' may not contain any pattern groups since it performs a direct state transition.", lexicalState.Key, this.Key));
					if (lexicalState.ChildLexicalStates.Count > 0) throw new InvalidLanguageDefinitionException(string.Format("The state '{0}' in the language '{1}' may not contain any child states since it performs a direct state transition.", lexicalState.Key, this.Key));
				}
				
				// Validate each lexical scope
				foreach (DynamicLexicalScope lexicalScope in lexicalState.LexicalScopes) {
					ValidateLexicalPatternGroup(lexicalScope.StartLexicalPatternGroup);
					ValidateLexicalPatternGroup(lexicalScope.EndLexicalPatternGroup);
					
					// Validate lexical state transition
					if (lexicalScope.LexicalStateTransition != null) {
						// The transition's end group is stored only on the child scope, so it is
						// checked separately here.
						ValidateLexicalPatternGroup(((DynamicLexicalScope)lexicalScope.LexicalStateTransition.ChildLexicalScope).EndLexicalPatternGroup);
					}
				}
				
				// Validate each pattern group
				foreach (LexicalPatternGroup patternGroup in lexicalState.LexicalPatternGroups)	{
					ValidateLexicalPatternGroup(patternGroup);
				}

				// Validate each child state
				foreach (DynamicLexicalState childLexicalState in lexicalState.ChildLexicalStates) {
					// Child states are limited to this language; cross-language entries go through
					// transitions.
					if (!this.LexicalStates.Contains(childLexicalState) || childLexicalState.Language != this) throw new InvalidLanguageDefinitionException(string.Format("The referenced child state '{0}' must exist in the language '{1}'.", childLexicalState.Key, this.Key));
				}
			}

			// Validate triggers
			foreach (Trigger trigger in this.Triggers) {
				
				// Validate auto-replace triggers
				if (trigger is AutoReplaceTrigger) {
					foreach (DynamicLexicalState validLexicalState in ((AutoReplaceTrigger)trigger).ValidLexicalStates) {
						if (!this.LexicalStates.Contains(validLexicalState) || validLexicalState.Language != this) throw new InvalidLanguageDefinitionException(string.Format("The valid state '{0}' for trigger '{1}' in the language '{2}' must be a state within the language.", validLexicalState.Key, trigger.Key, this.Key));
					}
				}

				// Validate key press triggers
				else if (trigger is KeyPressTrigger) {
					foreach (DynamicLexicalState validLexicalState in ((KeyPressTrigger)trigger).ValidLexicalStates) {
						if (!this.LexicalStates.Contains(validLexicalState) || validLexicalState.Language != this) throw new InvalidLanguageDefinitionException(string.Format("The valid state '{0}' for trigger '{1}' in the language '{2}' must be a state within the language.", validLexicalState.Key, trigger.Key, this.Key));
					}
				}
			}
		}
		
		/// <summary>
		/// Validates a <see cref="LexicalPatternGroup"/> for a language.
		/// </summary>
		/// <param name="lexicalPatternGroup">The <see cref="LexicalPatternGroup"/> to validate.</param>
		private void ValidateLexicalPatternGroup(LexicalPatternGroup lexicalPatternGroup) {
			// Scopes may lack a start or end group, so a null group counts as valid.
			if (lexicalPatternGroup == null) return;
			if (lexicalPatternGroup.TokenKey == null) throw new InvalidLanguageDefinitionException(string.Format("No 'TokenKey' was specified for a pattern group in the language '{0}'.", this.Key));
			if (lexicalPatternGroup.HighlightingStyle == null) throw new InvalidLanguageDefinitionException(string.Format("No 'HighlightingStyle' was specified for the pattern group '{0}' in the language '{1}'.", lexicalPatternGroup.TokenKey, this.Key));
			if (!this.HighlightingStyles.Contains(lexicalPatternGroup.HighlightingStyle)) throw new InvalidLanguageDefinitionException(string.Format("The 'HighlightingStyle' specified for the pattern group '{0}' in the language '{1}' must be contained in the language.", lexicalPatternGroup.TokenKey, this.Key));
		}
		
		/// <summary>
		/// Gets and sets the current <see cref="DynamicSyntaxLanguageXmlLoadInfo"/> object.
		/// </summary>
		internal DynamicSyntaxLanguageXmlLoadInfo XmlLoadInfo {
			get { return this.xmlLoadInfo; }
			set { this.xmlLoadInfo = value; }
		}
		
		/// <summary>
		/// See <see cref="SyntaxLanguage.CreateDocumentEndToken"/> for more information.
		/// </summary>
		public override IToken CreateDocumentEndToken(int startOffset, ILexicalState lexicalState) {
			// The end token has zero length and no parent.
			return new DynamicToken(startOffset, 0, LexicalParseFlags.None, null, new DocumentEndLexicalParseData(lexicalState));
		}

		/// <summary>
		/// See <see cref="SyntaxLanguage.CreateInvalidToken"/> for more information.
		/// </summary>
		public override IToken CreateInvalidToken(int startOffset, int length, ILexicalState lexicalState) {
			return new DynamicToken(startOffset, length, LexicalParseFlags.None, null, new InvalidLexicalParseData(lexicalState));
		}

		/// <summary>
		/// See <see cref="SyntaxLanguage.CreateToken"/> for more information.
		/// </summary>
		public override IToken CreateToken(int startOffset, int length, LexicalParseFlags lexicalParseFlags, IToken parentToken, ITokenLexicalParseData lexicalParseData) {
			return new DynamicToken(startOffset, length, lexicalParseFlags, parentToken, lexicalParseData);
		}
		
		/// <summary>
		/// Gets or sets the containing language definition in XML form.
		/// </summary>
		/// <value>A <see cref="string"/> that contains the containing language definition in XML form.</value>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public virtual string DefinitionXml {
			get {
				MemoryStream memoryStream = new MemoryStream();
				try {
					// Saving with key zero gives plain XML, which fails when the language is
					// secured.
					this.SaveToXml(memoryStream, 0);
					memoryStream.Position = 0;
					return new StreamReader(memoryStream).ReadToEnd();
				}
				finally {
					memoryStream.Close();
				}
			}
			set {
				MemoryStream memoryStream = new MemoryStream();
				try {
					StreamWriter sw = new StreamWriter(memoryStream);
					sw.Write(value);
					sw.Flush();
					memoryStream.Position = 0;
					// The setter reloads into this instance, keeping the object the designer
					// holds.
					LoadFromXmlInternal(null, memoryStream, 0, this);
				}
				finally {
					memoryStream.Close();
				}
			}
		}

		/// <summary>
		/// See <see cref="SyntaxLanguage.GetHighlightingStyle"/> for more information.
		/// </summary>
		public override HighlightingStyle GetHighlightingStyle(IToken token) {
			return token.HighlightingStyle;
		}
	
		/// <summary>
		/// Gets the <see cref="LexicalMacroCollection"/> for the language.
		/// </summary>
		/// <value>A <see cref="LexicalMacroCollection"/> for the language.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public LexicalMacroCollection LexicalMacros {
			get { return this.lexicalMacros; }
		}

		/// <summary>
		/// Gets or sets the <see cref="Type"/> of the lexical state ID class.
		/// </summary>
		/// <value>The <see cref="Type"/> of the lexical state ID class.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Type LexicalStateIDType {
			get { return this.lexicalStateIDType; }
			set { this.lexicalStateIDType = value; }
		}
		
		/// <summary>
		/// Loads the language from XML.
		/// </summary>
		/// <param name="path">The path to the XML definition file to load.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		/// <returns>The new <see cref="DynamicSyntaxLanguage"/> object.</returns>
		public static DynamicSyntaxLanguage LoadFromXml(string path, int encryptionKey) {
			
			// Check for embedded resource with fully qualified path
			if (!File.Exists(path)) {
				Stream stream = GetEmbeddedResourceStream(path);
				if (stream != null) {
					try {
						return LoadFromXml(stream, encryptionKey);
					}
					finally {
						stream.Close();
					}
				}
				else throw new FileNotFoundException("The dynamic language XML definition '" + path + "' was not found.");
			}
			
			// Load file
			Stream fileStream = File.OpenRead(path);
			try {
				return LoadFromXmlInternal(null, fileStream, encryptionKey, (DynamicSyntaxLanguage)null);
			}
			finally {
				fileStream.Close();
			}
		}

		/// <summary>
		/// Loads the language from XML.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to load from.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		/// <returns>The new <see cref="DynamicSyntaxLanguage"/> object.</returns>
		public static DynamicSyntaxLanguage LoadFromXml(Stream stream, int encryptionKey) {
			return LoadFromXmlInternal(null, stream, encryptionKey, null);
		}
		
		/// <summary>
		/// Gets an <see cref="IMergableLexicalParser"/> object, if the language supports lexical parsing merging; otherwise a null reference.
		/// </summary>
		/// <value>An <see cref="IMergableLexicalParser"/> object, if the language supports lexical parsing merging; otherwise a null reference.</value>
		protected internal override IMergableLexicalParser MergableLexicalParser {
			get { return this; }
		}

		/// <summary>
		/// See <see cref="SyntaxLanguage.OnChanged"/> for more information.
		/// </summary>
		protected override void OnChanged(SyntaxLanguageEventArgs e) {
			
			// Since we are reentrant in the code below and lexical pattern regexs are attached
			//   to the language instance, we need to invalidate all of them before doing any
			//   validation so that an exception is not thrown too early.
			foreach (DynamicLexicalState lexicalState in this.LexicalStates) {
				foreach (LexicalPatternGroup lexicalPatternGroup in lexicalState.LexicalPatternGroups) {
					lexicalPatternGroup.InvalidateRegexs(null);
				}
			}
			
			// Validate the language integrity
			this.Validate();
			
			// The base event is raised only after validation succeeds, so listeners never see an
			// invalid language.
			base.OnChanged(e);
		}

		/// <summary>
		/// Saves the language to XML.
		/// </summary>
		/// <param name="path">The path to use when saving.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		public void SaveToXml(string path, int encryptionKey) {
			// File.Create overwrites any existing file at the path.
			Stream stream = File.Create(path);
			try {
				this.SaveToXmlInternal(stream, encryptionKey);
			}
			finally {
				stream.Close();
			}
		}

		/// <summary>
		/// Saves the language to XML.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to save to.</param>
		/// <param name="encryptionKey">The encryption key to use, or zero for no encryption.</param>
		public void SaveToXml(Stream stream, int encryptionKey) {
			this.SaveToXmlInternal(stream, encryptionKey);
		}

		/// <summary>
		/// Gets whether the language is secured.
		/// </summary>
		/// <value><c>true</c> if the language is secured; otherwise, <c>false</c>.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Secure {
			get { return this.secure; }
		}

		/// <summary>
		/// Gets or sets the <see cref="Type"/> of the token ID class.
		/// </summary>
		/// <value>The <see cref="Type"/> of the token ID class.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Type TokenIDType {
			get { return this.tokenIDType; }
			set { this.tokenIDType = value; }
		}
	}
	
	/// <summary>
	/// Represents an instance of load info for a <see cref="DynamicSyntaxLanguage"/> object.
	/// </summary>
	internal class DynamicSyntaxLanguageXmlLoadInfo {
		
		/// <summary>
		/// The filename of the language definition.
		/// </summary>
		internal string Filename;
		
		/// <summary>
		/// The path used to load the language info.
		/// </summary>
		internal string Path;
	}
}
