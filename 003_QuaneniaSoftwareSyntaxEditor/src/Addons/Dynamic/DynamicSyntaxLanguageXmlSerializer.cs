namespace QuaneniaSoftware.SyntaxEditor.Addons.Dynamic {
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.ComponentModel.Design;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using System.Xml;
	using QuaneniaSoftware.ComponentModel;

	/// <summary>
	/// Provides an XML serializer for <see cref="DynamicSyntaxLanguage"/> instances.
	/// </summary>
	internal class DynamicSyntaxLanguageXmlSerializer {
		private const string LanguageDefinitionVersion = "4.0";
		private const string XmlNamespace = "http://QuaneniaSoftware/SyntaxEditor/4.0/LanguageDefinition";

		/// <summary>
		/// Initializes a new instance of the <see cref="DynamicSyntaxLanguageXmlSerializer"/> class.
		/// </summary>
		public DynamicSyntaxLanguageXmlSerializer() {
		}

		/// <summary>
		/// Checks for a required attribute and returns it's value.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being deserialized.</param>
		/// <param name="reader">The <see cref="XmlTextReader"/> to use.</param>
		/// <param name="tagName">The name of the tag being checked.</param>
		/// <param name="attributeName">The name of the attribute to check.</param>
		/// <returns>The value of the required attribute.  Always returns a valid string value.</returns>
		private String CheckRequiredAttribute(DynamicSyntaxLanguage language, XmlTextReader reader, string tagName, string attributeName) {
			string attributeValue = reader.GetAttribute(attributeName);
			if ((attributeValue == null) || (attributeValue.Length == 0)) ThrowException(language, reader, "No '" + attributeName + "' attribute was specified for '" + tagName + "'.");
			return attributeValue;
		}

		/// <summary>
		/// Deserializes an <c>AutoReplaceTrigger</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		private void DeserializeAutoReplaceTrigger(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string triggerKey = CheckRequiredAttribute(language, reader, "AutoReplaceTrigger", "Key");

			// Create an instance of the trigger
			CharClass characters = new CharClass();
			AutoReplaceTrigger trigger = new AutoReplaceTrigger(triggerKey, 
				characters); 
			trigger.XmlLoadInfo = new AutoReplaceTriggerXmlLoadInfo();

			// Extract the allow global lookup attribute
			bool allowGlobalLookup = true;
			string allowGlobalLookupAttributeValue = reader.GetAttribute("AllowGlobalLookup");
			if (allowGlobalLookupAttributeValue != null) {
				try {
					allowGlobalLookup = Boolean.Parse(allowGlobalLookupAttributeValue);
				}
				catch {}
			}
			trigger.AllowGlobalLookup = allowGlobalLookup;
			
			// Add the trigger to the language
			language.Triggers.Add(trigger);			
			
			// This subtree pattern is used by every Deserialize method. The depth of the start tag
			// is recorded, the reader steps past it, and the loop continues while nodes are deeper
			// than that tag. Child handlers leave the reader on their own last node, so the Read
			// at the bottom of the loop moves to the next sibling. An empty element has no
			// subtree, so the loop is skipped.
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "AutoReplaceTriggerActivators":
								DeserializeAutoReplaceTriggerActivators(language, reader, characters);
								break;
							case "AutoReplaceTriggerValidStates":
								DeserializeAutoReplaceTriggerValidStates(language, reader, trigger);
								break;
							default:
								// Any child element other than the two listed stops the load, and
								// the error reports the reader's current line and position.
								this.ThrowUnrecognizedTagException(language, reader, "AutoReplaceTrigger");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes an <c>AutoReplaceTriggerActivator</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="characters">The characters that act as activator keys.</param>
		private void DeserializeAutoReplaceTriggerActivator(DynamicSyntaxLanguage language, XmlTextReader reader, CharClass characters) {
			string characterString = CheckRequiredAttribute(language, reader, "AutoReplaceTriggerActivator", "Character");
			
			// Add the activator character
			characters.Add(characterString[0]);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "AutoReplaceTriggerActivator");
								break;
						}
					}
					reader.Read();
				}
			}
		}
			
		/// <summary>
		/// Deserializes the <c>AutoReplaceTriggerActivators</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="characters">The characters that act as activator keys.</param>
		private void DeserializeAutoReplaceTriggerActivators(DynamicSyntaxLanguage language, XmlTextReader reader, CharClass characters) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "AutoReplaceTriggerActivator":
								DeserializeAutoReplaceTriggerActivator(language, reader, characters);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "AutoReplaceTriggerActivators");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes the <c>AutoReplaceTriggerValidState</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="trigger">The <c>TextTrigger</c>.</param>
		private void DeserializeAutoReplaceTriggerValidState(DynamicSyntaxLanguage language, XmlTextReader reader, AutoReplaceTrigger trigger) {
			string stateKey = CheckRequiredAttribute(language, reader, "AutoReplaceTriggerValidState", "State");
			
			// Store the state key until we can resolve the real object later
			trigger.XmlLoadInfo.ValidLexicalStateKeys.Add(stateKey);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "AutoReplaceTriggerValidState");
								break;
						}
					}
					reader.Read();
				}
			}
		}
	
		/// <summary>
		/// Deserializes the <c>AutoReplaceTriggerValidStates</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="trigger">The <c>AutoReplaceTrigger</c>.</param>
		private void DeserializeAutoReplaceTriggerValidStates(DynamicSyntaxLanguage language, XmlTextReader reader, AutoReplaceTrigger trigger) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "AutoReplaceTriggerValidState":
								DeserializeAutoReplaceTriggerValidState(language, reader, trigger);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "AutoReplaceTriggerValidStates");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes a <c>ChildState</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="lexicalState">The parent <c>DynamicLexicalState</c>.</param>
		private void DeserializeChildState(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalState lexicalState) {
			string stateKey = CheckRequiredAttribute(language, reader, "ChildState", "Key");
			
			// Store the state key until we can resolve the real object later
			lexicalState.XmlLoadInfo.ChildStateKeys.Add(stateKey);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "ChildState");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes the <c>ChildStates</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="lexicalState">The parent <c>DynamicLexicalState</c>.</param>
		private void DeserializeChildStates(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalState lexicalState) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ChildState":
								DeserializeChildState(language, reader, lexicalState);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "ChildStates");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes the ExampleText.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeExampleText(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string exampleText = null;

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					switch (reader.NodeType) {
						case XmlNodeType.CDATA:
							// ReadString reads the element's text, which may be CDATA or plain
							// text, and stops at the end tag. When more than one text node is
							// reached, the last value read is the one kept.
							exampleText = reader.ReadString();
							break;
						case XmlNodeType.Element:
							switch (reader.Name) {
								default:
									this.ThrowUnrecognizedTagException(language, reader, "ExampleText");
									break;
							}
							break;
						case XmlNodeType.Text:
							exampleText = reader.ReadString();
							break;
					}
					reader.Read();
				}
			}
			
			// The language's ExampleText is left unchanged when the element holds no text.
			if (exampleText != null) language.ExampleText = exampleText.Trim();
		}

		/// <summary>
		/// Deserializes an ExplicitPattern.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalPatternGroup">The parent <c>LexicalPatternGroup.</c></param>
		private void DeserializeExplicitPattern(DynamicSyntaxLanguage language, XmlTextReader reader, LexicalPatternGroup lexicalPatternGroup) {
			string patternValue = CheckRequiredAttribute(language, reader, "ExplicitPattern", "Value");
			
			// Create an instance of the pattern and add it to the parent lexical pattern group
			LexicalPattern lexicalPattern = new LexicalPattern(patternValue);
			lexicalPatternGroup.Add(lexicalPattern);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "ExplicitPattern");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes an ExplicitPatternGroup.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <returns>The new LexicalPatternGroup that was parsed.</returns>
		private LexicalPatternGroup DeserializeExplicitPatternGroup(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string tokenKey = CheckRequiredAttribute(language, reader, "ExplicitPatternGroup", "TokenKey");
			// LookAhead and LookBehind are passed on unchanged; a missing attribute leaves them
			// null.
			string lookAhead = reader.GetAttribute("LookAhead");
			
			// Create an instance of the lexical pattern group
			LexicalPatternGroup lexicalPatternGroup = new LexicalPatternGroup(LexicalPatternType.Explicit, tokenKey, null, null, lookAhead);
			lexicalPatternGroup.XmlLoadInfo = new LexicalPatternGroupXmlLoadInfo();

			lexicalPatternGroup.LookBehindPattern = reader.GetAttribute("LookBehind");

			// Extract the type
			string typeAttributeValue = reader.GetAttribute("Type");
			// Type is meaningful only inside a scope, where it must be StartScope or EndScope. In
			// a state's PatternGroups section it is stored but not checked.
			if (typeAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.Type = typeAttributeValue;
			
			// Extract the key
			string keyAttributeValue = reader.GetAttribute("Key");
			if (keyAttributeValue != null) lexicalPatternGroup.Key = keyAttributeValue;
			
			// Extract the token ID
			string tokenIDStringValue = reader.GetAttribute("TokenID");
			if (tokenIDStringValue != null) {
				try {
					// An explicit TokenID takes precedence over a lookup by name on TokenIDType.
					// Surrounding whitespace is trimmed before parsing, and a value that is not an
					// integer stops the load.
					lexicalPatternGroup.TokenID = Int32.Parse(tokenIDStringValue.Trim());
				}
				catch (Exception e) {
					this.ThrowException(language, reader, string.Format("The explicit pattern group for token '{0}' contains a token ID '{1}' that is not a valid integer number.", tokenKey, tokenIDStringValue), e);
				}
			}
			else if (language.TokenIDType != null) {
				// Attempt to locate a token on the specified ID type that matches this token's key
				bool tokenFound = false;
				foreach(FieldInfo field in language.TokenIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							// A field matches when its name equals the token key, or equals the
							// key with a trailing "Token" removed. For example, key "StringToken"
							// matches a field named "String". The length check stops the key
							// "Token" itself from being reduced to an empty name.
							if ((field.Name == tokenKey) || 
								((tokenKey.Length > 5) && (tokenKey.EndsWith("Token")) && (field.Name == tokenKey.Substring(0, tokenKey.Length - 5)))) {
								// The field's value is unboxed to int, so enum fields are expected
								// to have int as their underlying type.
								lexicalPatternGroup.TokenID = (int)field.GetValue(null);
								tokenFound = true;
								break;
							}
						}
					}
				}
				
				// If we still do not have a token ID, then throw an exception because we haven't found a matching key on the token ID type
				if (!tokenFound)
					this.ThrowException(language, reader, string.Format("The language '{0}' has a TokenIDTypeName however the explicit pattern group for token '{1}' could not find an integer constant on the '{2}' class with the name '{1}'.", language.Key, tokenKey, language.TokenIDType.FullName));
			}
	
			// Extract the style
			string styleAttributeValue = reader.GetAttribute("Style");
			if (styleAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.HighlightingStyleKey = styleAttributeValue;
			
			// Extract the case sensitivity
			string caseSensitivityAttributeValue = reader.GetAttribute("CaseSensitivity");
			if (caseSensitivityAttributeValue != null) {
				try {
					// An unrecognized CaseSensitivity name is ignored, and the group keeps its
					// default. The name comparison here is case-sensitive.
					lexicalPatternGroup.CaseSensitivity = (CaseSensitivity)Enum.Parse(typeof(CaseSensitivity), caseSensitivityAttributeValue);
				}
				catch {}
			}
			
			// Extract the content divider attribute
			string isContentDividerAttributeValue = reader.GetAttribute("IsContentDivider");
			if (isContentDividerAttributeValue != null) {
				try {
					lexicalPatternGroup.IsContentDivider = Boolean.Parse(isContentDividerAttributeValue);
				}
				catch {}
			}
			
			// Extract the white space attribute
			string isWhitespaceAttributeValue = reader.GetAttribute("IsWhitespace");
			if (isWhitespaceAttributeValue != null) {
				try {
					lexicalPatternGroup.IsWhitespace = Boolean.Parse(isWhitespaceAttributeValue);
				}
				catch {}
			}
			
			// Extract the comment attribute
			string isCommentAttributeValue = reader.GetAttribute("IsComment");
			if (isCommentAttributeValue != null) {
				try {
					lexicalPatternGroup.IsComment = Boolean.Parse(isCommentAttributeValue);
				}
				catch {}
			}
			
			// Extract the start bracket attribute
			string startBracketKeyAttributeValue = reader.GetAttribute("StartBracket");
			if (startBracketKeyAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.StartBracketKey = startBracketKeyAttributeValue;
			
			// Extract the end bracket attribute
			string endBracketKeyAttributeValue = reader.GetAttribute("EndBracket");
			if (endBracketKeyAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.EndBracketKey = endBracketKeyAttributeValue;
			
			// Extract the tag
			string tagAttributeValue = reader.GetAttribute("Tag");
			if (tagAttributeValue != null) lexicalPatternGroup.Tag = tagAttributeValue;
			
			// Extract a single pattern
			string singlePatternValue = reader.GetAttribute("PatternValue");

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ExplicitPattern":
								DeserializeExplicitPattern(language, reader, lexicalPatternGroup);
								break;
							case "ExplicitPatterns":
								DeserializeExplicitPatterns(language, reader, lexicalPatternGroup);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "ExplicitPatternGroup");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// Check for a single pattern that was specified and add it
			if ((singlePatternValue != null) && (lexicalPatternGroup.Count == 0)) {
				lexicalPatternGroup.Add(new LexicalPattern(singlePatternValue));
			}
			
			return lexicalPatternGroup;
		}

		/// <summary>
		/// Deserializes an ExplicitPatterns.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalPatternGroup">The parent <c>LexicalPatternGroup.</c></param>
		private void DeserializeExplicitPatterns(DynamicSyntaxLanguage language, XmlTextReader reader, LexicalPatternGroup lexicalPatternGroup) {
			string temp = string.Empty;
			// The text content is split on spaces, tabs, CR and LF, and empty runs are skipped.
			// For example, "if  else\n then" gives three patterns: "if", "else" and "then".
			string explicitPatterns = reader.ReadString();
			for (int i = 0; i < explicitPatterns.Length; i++) {
				switch (explicitPatterns[i]) {
					case ' ':
					case '\t':
					case '\r':
					case '\n':
						if (temp.Length > 0) lexicalPatternGroup.Add(new LexicalPattern(temp));
						temp = string.Empty;
						break;
					default:
						temp += explicitPatterns[i];
						break;
				}
			}
			if (temp.Length > 0) lexicalPatternGroup.Add(new LexicalPattern(temp));

			// ReadString leaves the reader on the end tag rather than the start tag. The depth
			// check in the loop below is therefore not entered, and the caller's Read moves past
			// the end tag.
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "ExplicitPatterns");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes a SyntaxLanguage.
		/// </summary>
		/// <param name="designerHost">The <see cref="IDesignerHost"/> instance that owns this language.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="path">The pre-parsed path of the source XML file.</param>
		/// <param name="targetLanguage">The target <see cref="DynamicSyntaxLanguage"/> to deserialize into.</param>
		/// <returns>The new SyntaxLanguageCollection that was parsed.</returns>
		private SyntaxLanguageCollection DeserializeInternal(IDesignerHost designerHost, XmlTextReader reader, string path, DynamicSyntaxLanguage targetLanguage) {
			SyntaxLanguageCollection allLanguages = new SyntaxLanguageCollection();

			// Read the file
			while (!reader.EOF) {
				reader.Read(); // Move to the next node
				
				if (reader.NodeType == XmlNodeType.Element) {
					switch (reader.Name) {
						case "SyntaxLanguage":
							// Only one root language is permitted
							if (allLanguages.Count > 0) this.ThrowException(null, reader, "Only one 'SyntaxLanguage' definition is permitted per file.");

							// Parse the language
							allLanguages.Add(DeserializeSyntaxLanguage(designerHost, reader, path, targetLanguage));
							break;
						case "SyntaxLanguages":
							DeserializeSyntaxLanguages(designerHost, allLanguages, reader, path, targetLanguage);
							break;
						default:
							this.ThrowUnrecognizedTagException(null, reader, "{root}");
							break;
					}
				}
			}

			// Make sure a language was defined
			if (allLanguages.Count == 0) this.ThrowException(null, reader, "No 'SyntaxLanguage' was found in the language file.");
			
			// Resolve the lexical state references
			for (int i = allLanguages.Count - 1; i >= 0; i--) {
				((DynamicSyntaxLanguage)allLanguages[i]).ResolveXmlLoadInfo(allLanguages);
			}			
			
			return allLanguages;
		}
		
		/// <summary>
		/// Deserializes a <c>KeyPressTrigger</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		private void DeserializeKeyPressTrigger(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string triggerKey = CheckRequiredAttribute(language, reader, "KeyPressTrigger", "Key");
			
			// Extract the allow in read only attribute
			bool allowInReadOnlyMode = false;
			// AllowInReadOnlyMode defaults to false. A value that cannot be parsed keeps that
			// default.
			string allowInReadOnlyModeAttributeValue = reader.GetAttribute("AllowInReadOnlyMode");
			if (allowInReadOnlyModeAttributeValue != null) {
				try {
					allowInReadOnlyMode = Boolean.Parse(allowInReadOnlyModeAttributeValue);
				}
				catch {}
			}
			
			// Character is required to be non-empty, so index 0 always exists. Any further
			// characters are ignored.
			char keyPressCharacter = CheckRequiredAttribute(language, reader, "KeyPressTrigger", "Character")[0];
			
			// Create an instance of the trigger
			KeyPressTrigger trigger = new KeyPressTrigger(triggerKey, allowInReadOnlyMode, keyPressCharacter);
			trigger.XmlLoadInfo = new KeyPressTriggerXmlLoadInfo();
			
			// Add the trigger to the language
			language.Triggers.Add(trigger);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "KeyPressTriggerValidStates":
								DeserializeKeyPressTriggerValidStates(language, reader, trigger);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "KeyPressTrigger");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes the <c>KeyPressTriggerValidState</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="trigger">The <c>KeyPressTrigger</c>.</param>
		private void DeserializeKeyPressTriggerValidState(DynamicSyntaxLanguage language, XmlTextReader reader, KeyPressTrigger trigger) {
			string stateKey = CheckRequiredAttribute(language, reader, "KeyPressTriggerValidState", "State");
			
			// Store the state key until we can resolve the real object later
			trigger.XmlLoadInfo.ValidLexicalStateKeys.Add(stateKey);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "KeyPressTriggerValidState");
								break;
						}
					}
					reader.Read();
				}
			}
		}
	
		/// <summary>
		/// Deserializes the <c>KeyPressTriggerValidStates</c>.
		/// </summary>
		/// <param name="language">The <c>DynamicSyntaxLanguage</c> being deserialized.</param>
		/// <param name="reader">The <c>XmlTextReader</c> to use.</param>
		/// <param name="trigger">The <c>KeyPressTrigger</c>.</param>
		private void DeserializeKeyPressTriggerValidStates(DynamicSyntaxLanguage language, XmlTextReader reader, KeyPressTrigger trigger) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "KeyPressTriggerValidState":
								DeserializeKeyPressTriggerValidState(language, reader, trigger);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "KeyPressTriggerValidStates");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes a Macro.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeMacro(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string macroKey = CheckRequiredAttribute(language, reader, "Macro", "Key");
			// Key and Value are both required, and an empty value is rejected in the same way as a
			// missing one.
			string macroValue = CheckRequiredAttribute(language, reader, "Macro", "Value");
			
			// Create an instance of the macro and add it to the parent lexical macros collection
			LexicalMacro lexicalMacro = new LexicalMacro(macroKey, macroValue);
			language.LexicalMacros.Add(lexicalMacro);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Macro");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes the Macros.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeMacros(DynamicSyntaxLanguage language, XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "Macro":
								DeserializeMacro(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Macros");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes the PatternGroups.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalState">The parent <c>DynamicLexicalState.</c></param>
		private void DeserializePatternGroups(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalState lexicalState) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ExplicitPatternGroup": {
								LexicalPatternGroup lexicalPatternGroup = DeserializeExplicitPatternGroup(language, reader);
								// Pattern groups are added in document order, and that order is
								// kept in the state's collection.
								lexicalState.LexicalPatternGroups.Add(lexicalPatternGroup);
								break;
							}
							case "RegexPatternGroup": {
								LexicalPatternGroup lexicalPatternGroup = DeserializeRegexPatternGroup(language, reader);
								lexicalState.LexicalPatternGroups.Add(lexicalPatternGroup);
								break;
							}
							default:
								this.ThrowUnrecognizedTagException(language, reader, "PatternGroups");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes a Property.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeProperty(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string propertyKey = CheckRequiredAttribute(language, reader, "Property", "Key");
			string propertyValue = CheckRequiredAttribute(language, reader, "Property", "Value");
			
			// Create an instance of the property and add it to the parent collection
			language.Properties.Add(new SyntaxLanguageProperty(propertyKey, propertyValue));

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Property");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes the Properties.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeProperties(DynamicSyntaxLanguage language, XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "Property":
								DeserializeProperty(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Properties");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes a RegexPattern.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalPatternGroup">The parent <c>LexicalPatternGroup.</c></param>
		private void DeserializeRegexPattern(DynamicSyntaxLanguage language, XmlTextReader reader, LexicalPatternGroup lexicalPatternGroup) {
			string patternValue = CheckRequiredAttribute(language, reader, "RegexPattern", "Value");
			
			// Create an instance of the pattern and add it to the parent lexical pattern group
			LexicalPattern lexicalPattern = new LexicalPattern(patternValue);
			lexicalPatternGroup.Add(lexicalPattern);
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "RegexPattern");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes a RegexPatternGroup.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <returns>The new LexicalPatternGroup that was parsed.</returns>
		private LexicalPatternGroup DeserializeRegexPatternGroup(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string tokenKey = CheckRequiredAttribute(language, reader, "RegexPatternGroup", "TokenKey");
			string lookAhead = reader.GetAttribute("LookAhead");
			
			// Create an instance of the lexical pattern group
			LexicalPatternGroup lexicalPatternGroup = new LexicalPatternGroup(LexicalPatternType.Regex, tokenKey, null, null, lookAhead);
			lexicalPatternGroup.XmlLoadInfo = new LexicalPatternGroupXmlLoadInfo();

			lexicalPatternGroup.LookBehindPattern = reader.GetAttribute("LookBehind");
			
			// Extract the type
			string typeAttributeValue = reader.GetAttribute("Type");
			if (typeAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.Type = typeAttributeValue;
			
			// Extract the key
			string keyAttributeValue = reader.GetAttribute("Key");
			if (keyAttributeValue != null) lexicalPatternGroup.Key = keyAttributeValue;
			
			// Extract the token ID
			string tokenIDStringValue = reader.GetAttribute("TokenID");
			if (tokenIDStringValue != null) {
				try {
					lexicalPatternGroup.TokenID = Int32.Parse(tokenIDStringValue.Trim());
				}
				catch (Exception e) {
					this.ThrowException(language, reader, string.Format("The regex pattern group for token '{0}' contains a token ID '{1}' that is not a valid integer number.", tokenKey, tokenIDStringValue), e);
				}
			}
			else if (language.TokenIDType != null) {
				// Attempt to locate a token on the specified ID type that matches this token's key
				bool tokenFound = false;
				foreach(FieldInfo field in language.TokenIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							if ((field.Name == tokenKey) || 
								((tokenKey.Length > 5) && (tokenKey.EndsWith("Token")) && (field.Name == tokenKey.Substring(0, tokenKey.Length - 5)))) {
								lexicalPatternGroup.TokenID = (int)field.GetValue(null);
								tokenFound = true;
								break;
							}
						}
					}
				}
				
				// If we still do not have a token ID, then throw an exception because we haven't found a matching key on the token ID type
				if (!tokenFound)
					this.ThrowException(language, reader, string.Format("The language '{0}' has a TokenIDTypeName however the regex pattern group for token '{1}' could not find an integer constant on the '{2}' class with the name '{1}'.", language.Key, tokenKey, language.TokenIDType.FullName));
			}
	
			// Extract the style
			string styleAttributeValue = reader.GetAttribute("Style");
			if (styleAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.HighlightingStyleKey = styleAttributeValue;
			
			// Extract the case sensitivity
			string caseSensitivityAttributeValue = reader.GetAttribute("CaseSensitivity");
			if (caseSensitivityAttributeValue != null) {
				// AutoCorrect is rejected for regex groups. The comparison ignores case, so
				// "autocorrect" is refused as well.
				if (String.Compare(caseSensitivityAttributeValue, "AutoCorrect", true) == 0)
					this.ThrowException(language, reader, "A CaseSensitivity setting of 'AutoCorrect' is not permitted on regex lexical pattern groups.");

				try {
					lexicalPatternGroup.CaseSensitivity = (CaseSensitivity)Enum.Parse(typeof(CaseSensitivity), caseSensitivityAttributeValue);
				}
				catch {}
			}
			
			// Extract the content divider attribute
			string isContentDividerAttributeValue = reader.GetAttribute("IsContentDivider");
			if (isContentDividerAttributeValue != null) {
				try {
					lexicalPatternGroup.IsContentDivider = Boolean.Parse(isContentDividerAttributeValue);
				}
				catch {}
			}
			
			// Extract the white space attribute
			string isWhitespaceAttributeValue = reader.GetAttribute("IsWhitespace");
			if (isWhitespaceAttributeValue != null) {
				try {
					lexicalPatternGroup.IsWhitespace = Boolean.Parse(isWhitespaceAttributeValue);
				}
				catch {}
			}
			
			// Extract the comment attribute
			string isCommentAttributeValue = reader.GetAttribute("IsComment");
			if (isCommentAttributeValue != null) {
				try {
					lexicalPatternGroup.IsComment = Boolean.Parse(isCommentAttributeValue);
				}
				catch {}
			}
			
			// Extract the start bracket attribute
			string startBracketKeyAttributeValue = reader.GetAttribute("StartBracket");
			if (startBracketKeyAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.StartBracketKey = startBracketKeyAttributeValue;
			
			// Extract the end bracket attribute
			string endBracketKeyAttributeValue = reader.GetAttribute("EndBracket");
			if (endBracketKeyAttributeValue != null) lexicalPatternGroup.XmlLoadInfo.EndBracketKey = endBracketKeyAttributeValue;
			
			// Extract the tag
			string tagAttributeValue = reader.GetAttribute("Tag");
			if (tagAttributeValue != null) lexicalPatternGroup.Tag = tagAttributeValue;
			
			// Extract a single pattern
			string singlePatternValue = reader.GetAttribute("PatternValue");
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "RegexPattern":
								DeserializeRegexPattern(language, reader, lexicalPatternGroup);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "RegexPatternGroup");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// Check for a single pattern that was specified and add it
			if ((singlePatternValue != null) && (lexicalPatternGroup.Count == 0)) {
				lexicalPatternGroup.Add(new LexicalPattern(singlePatternValue));
			}
			
			return lexicalPatternGroup;
		}
		
		/// <summary>
		/// Deserializes a scope.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalState">The parent <c>DynamicLexicalState.</c></param>
		private void DeserializeScope(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalState lexicalState) {
			// Create an instance of the lexical scope and add it to the lexical state
			DynamicLexicalScope lexicalScope = new DynamicLexicalScope();
			// The scope is added to the state before its children are read. If a later check
			// fails, the load stops through the exception, and the partly built scope is still
			// attached to the state.
			lexicalScope.XmlLoadInfo = new LexicalScopeXmlLoadInfo();
			lexicalState.LexicalScopes.Add(lexicalScope);
			
			// Extract the ancestor end scope check attribute
			string ancestorEndScopeCheckAttributeValue = reader.GetAttribute("AncestorEndScopeCheckEnabled");
			if (ancestorEndScopeCheckAttributeValue != null) {
				try {
					lexicalScope.AncestorEndScopeCheckEnabled = Boolean.Parse(ancestorEndScopeCheckAttributeValue);
				}
				catch {}
			}

			// Extract the bracket highlight attribute
			string bracketHighlightAttributeValue = reader.GetAttribute("BracketHighlight");
			if (bracketHighlightAttributeValue != null) {
				try {
					lexicalScope.XmlLoadInfo.BracketHighlight = Boolean.Parse(bracketHighlightAttributeValue);
				}
				catch {}
			}

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ExplicitPatternGroup": {
								LexicalPatternGroup lexicalPatternGroup = DeserializeExplicitPatternGroup(language, reader);
								// Inside a scope every pattern group needs a Type attribute.
								// Groups without Type, or with any other value, stop the load.
								switch (lexicalPatternGroup.XmlLoadInfo.Type) {
									case "EndScope":
										lexicalScope.EndLexicalPatternGroup = lexicalPatternGroup;
										break;
									case "StartScope":
										lexicalScope.StartLexicalPatternGroup = lexicalPatternGroup;
										break;
									default:
										this.ThrowException(language, reader, "A 'Type' attribute must be specified on pattern groups defined in a scope.");
										break;
								}
								break;
							}
							case "RegexPatternGroup": {
								LexicalPatternGroup lexicalPatternGroup = DeserializeRegexPatternGroup(language, reader);
								switch (lexicalPatternGroup.XmlLoadInfo.Type) {
									case "EndScope":
										lexicalScope.EndLexicalPatternGroup = lexicalPatternGroup;
										break;
									case "StartScope":
										lexicalScope.StartLexicalPatternGroup = lexicalPatternGroup;
										break;
									default:
										this.ThrowException(language, reader, "A 'Type' attribute must be specified on pattern groups defined in a scope.");
										break;
								}
								break;
							}
							case "StateTransition":
								// A state transition is valid only when the scope also has an end
								// group. This is checked after all the children have been read, so
								// the order of the elements does not matter.
								DeserializeStateTransition(language, reader, lexicalScope);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Scope");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// Verify the scope has a least a start pattern group
			if (lexicalScope.StartLexicalPatternGroup == null) this.ThrowException(language, reader, "A scope start pattern group is required for each scope.");
			
			// Verify the start scope patern group doesn't have more than one lexical pattern
			if (lexicalScope.StartLexicalPatternGroup.Count > 1) this.ThrowException(language, reader, "A scope start pattern group may only contain one pattern.");
			
			// Verify the end scope patern group doesn't have more than one lexical pattern
			if ((lexicalScope.EndLexicalPatternGroup != null) && (lexicalScope.EndLexicalPatternGroup.Count > 1)) this.ThrowException(language, reader, "A scope end pattern group may only contain one pattern.");

			// Verify the scope has an end pattern group if a state transition was specified
			if ((lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey != null) && (lexicalScope.EndLexicalPatternGroup == null)) this.ThrowException(language, reader, "A state transition may not be specified unless an end pattern group is present in the scope.");
		}

		/// <summary>
		/// Deserializes the scopes.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalState">The parent <c>DynamicLexicalState.</c></param>
		private void DeserializeScopes(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalState lexicalState) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "Scope":
								DeserializeScope(language, reader, lexicalState);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Scopes");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Deserializes a LexicalState.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeState(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string stateKey = CheckRequiredAttribute(language, reader, "State", "Key");
			
			// Extract the lexical state ID
			string stateIDAttributeValue = reader.GetAttribute("ID");
			// An ID of 0 is used when there is no ID attribute and no LexicalStateIDType. A lookup
			// that finds nothing stops the load.
			int stateID = 0;

			if (stateIDAttributeValue != null) {
				try {
					stateID = Int32.Parse(stateIDAttributeValue.Trim());
				}
				catch (Exception e) {
					this.ThrowException(language, reader, string.Format("The lexical state '{0}' contains an ID '{1}' that is not a valid integer number.", stateKey, stateIDAttributeValue), e);
				}
			}
			else if (language.LexicalStateIDType != null) {
				// Attempt to locate a state on the specified ID type that matches this state's key
				bool stateFound = false;
				foreach(FieldInfo field in language.LexicalStateIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							// States follow the same name rule as tokens but with the suffix
							// "State". For example, key "CommentState" matches a field named
							// "Comment".
							if ((field.Name == stateKey) || 
								((stateKey.Length > 5) && (stateKey.EndsWith("State")) && (field.Name == stateKey.Substring(0, stateKey.Length - 5)))) {
								stateID = (int)field.GetValue(null);
								stateFound = true;
								break;
							}
						}
					}
				}
				
				// If we still do not have a state ID, then throw an exception because we haven't found a matching key on the state ID type
				if (!stateFound)
					this.ThrowException(language, reader, string.Format("The language '{0}' has a StateIDTypeName however no integer constant on the '{1}' class could be found with the name '{2}'.", language.Key, language.LexicalStateIDType.FullName, stateKey));
			}

			// Create an instance of the state and add it to the parent lexical state collection
			DynamicLexicalState lexicalState = new DynamicLexicalState(stateID, stateKey);
			// XmlLoadInfo holds the style, transition and child state keys until
			// ResolveXmlLoadInfo turns them into objects.
			lexicalState.XmlLoadInfo = new LexicalStateXmlLoadInfo();
			language.LexicalStates.Add(lexicalState);

			// Extract the default token key
			string tokenKeyAttributeValue = reader.GetAttribute("TokenKey");
			// A state without TokenKey uses "DefaultToken". That name then goes through the same
			// TokenIDType lookup, so such a type must define a matching field.
			if (tokenKeyAttributeValue == null) tokenKeyAttributeValue = "DefaultToken";
			lexicalState.DefaultTokenKey = tokenKeyAttributeValue;

			// Extract the default token ID
			string tokenIDAttributeValue = reader.GetAttribute("TokenID");
			if (tokenIDAttributeValue != null) {
				try {
					lexicalState.DefaultTokenID = Int32.Parse(tokenIDAttributeValue.Trim());
				}
				catch (Exception e) {
					this.ThrowException(language, reader, string.Format("The lexical state '{0}' contains a default token ID '{1}' that is not a valid integer number.", stateKey, tokenIDAttributeValue), e);
				}
			}
			else if (language.TokenIDType != null) {
				// Attempt to locate a token on the specified ID type that matches this state's default token key
				bool tokenFound = false;
				foreach(FieldInfo field in language.TokenIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							if ((field.Name == tokenKeyAttributeValue) || 
								((tokenKeyAttributeValue.Length > 5) && (tokenKeyAttributeValue.EndsWith("Token")) && (field.Name == tokenKeyAttributeValue.Substring(0, tokenKeyAttributeValue.Length - 5)))) {
								lexicalState.DefaultTokenID = (int)field.GetValue(null);
								tokenFound = true;
								break;
							}
						}
					}
				}
				
				// If we still do not have a token ID, then throw an exception because we haven't found a matching key on the token ID type
				if (!tokenFound) {
					this.ThrowException(language, reader, string.Format("The language '{0}' has a TokenIDTypeName however the lexical state '{1}' contains a token '{2}' and no integer constant on the '{3}' class could be found with the name '{2}'.", language.Key, stateKey, tokenKeyAttributeValue, language.TokenIDType.FullName));
				}
			}
			
			// Extract the style
			string styleAttributeValue = reader.GetAttribute("Style");
			if (styleAttributeValue != null) lexicalState.XmlLoadInfo.DefaultHighlightingStyleKey = styleAttributeValue;
			
			// Extract the state transition filename
			string stateTransitionFilename = reader.GetAttribute("Filename");
			string stateTransitionLanguageKey = reader.GetAttribute("Language");
			if ((stateTransitionFilename != null) || (stateTransitionLanguageKey != null)) {
				if (stateTransitionFilename != null) {
					// A filename that starts with a comma is looked up relative to the file this
					// language came from. That requires a file path, so it is refused when the
					// language was loaded from a stream.
					if ((language.XmlLoadInfo.Path == null) && (stateTransitionFilename.IndexOf(',') == 0)) this.ThrowException(language, reader, "Languages loaded from non-file streams cannot have child languages since the deserializer does not know where to search for them.");
					lexicalState.XmlLoadInfo.StateTransitionFilename = stateTransitionFilename;
				}
				else
					// This code must use { and } brackets since the first character cannot be a comma or the DynamicSyntaxLanguage will think it means to search the assembly that is the same as the language definition filename
					lexicalState.XmlLoadInfo.StateTransitionFilename = "{" + stateTransitionLanguageKey + "}";
				
				// Extract the back color for the child language
				string backColorAttributeValue = reader.GetAttribute("ChildLanguageBackColor");
				// "default" in any letter case leaves the child language's back color unset.
				// ToColor is used so that known colors become named colors.
				if ((backColorAttributeValue != null) && (backColorAttributeValue.ToLower() != "default"))
					// Need to use the ToColor method so the color is converted to a proper NamedColor if possible
					lexicalState.XmlLoadInfo.StateTransitionChildLanguageBackColor = QuaneniaSoftware.Drawing.UIColor.FromWebColor(backColorAttributeValue).ToColor();
			}
			
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ChildStates":
								DeserializeChildStates(language, reader, lexicalState);
								break;
							case "PatternGroups":
								DeserializePatternGroups(language, reader, lexicalState);
								break;
							case "Scopes":
								DeserializeScopes(language, reader, lexicalState);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "State");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// A state that names a child language by file acts only as the gateway to that
			// language. It must have exactly one scope with both a start and an end group, and it
			// may have no pattern groups and no child states.
			if (stateTransitionFilename != null) {
				// This state must have one and only scope defined on it
				if (lexicalState.LexicalScopes.Count != 1) this.ThrowException(language, reader, "A state that specifies a child language filename must contain one scope.");

				// This state's scopes must have a start and end pattern group
				if ((((DynamicLexicalScope)lexicalState.LexicalScopes[0]).StartLexicalPatternGroup == null) || (((DynamicLexicalScope)lexicalState.LexicalScopes[0]).EndLexicalPatternGroup == null)) this.ThrowException(language, reader, "A state that specifies a child language filename must contain one scope with a start and end pattern group.");
				
				// This state may not have any pattern groups defined
				if (lexicalState.LexicalPatternGroups.Count > 0) this.ThrowException(language, reader, "A state that specifies a child language filename may not contain any pattern groups.");

				// This state may not have any child states defined
				if (lexicalState.ChildLexicalStates.Count > 0) this.ThrowException(language, reader, "A state that specifies a child language filename may not contain any child states.");
			}
		}

		/// <summary>
		/// Deserializes the States.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeStates(DynamicSyntaxLanguage language, XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "State":
								DeserializeState(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "States");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes a State transition.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="lexicalScope">The parent <c>DynamicLexicalScope.</c></param>
		private void DeserializeStateTransition(DynamicSyntaxLanguage language, XmlTextReader reader, DynamicLexicalScope lexicalScope) {
			// Extract the state
			string stateKeyAttributeValue = reader.GetAttribute("State");
			if (stateKeyAttributeValue != null) lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey = stateKeyAttributeValue;

			// Extract the child language
			string stateTransitionFilename = reader.GetAttribute("Filename");
			string stateTransitionLanguageKey = reader.GetAttribute("Language");
			if ((stateTransitionFilename != null) || (stateTransitionLanguageKey != null)) {
				// A child language is always entered at its DefaultState. Naming any other state
				// here stops the load.
				if (lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey == null) 
					lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey = "DefaultState";
				else if (lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey != "DefaultState")
					this.ThrowException(language, reader, "When a child language is specified for a scope state transition, the language's state key must be 'DefaultState'.");

				if (stateTransitionFilename != null) {
					// The same rule as for states applies: a leading-comma filename needs the file
					// path of the definition being read.
					if ((language.XmlLoadInfo.Path == null) && (stateTransitionFilename.IndexOf(',') == 0)) this.ThrowException(language, reader, "Languages loaded from non-file streams cannot have child languages since the deserializer does not know where to search for them.");
					lexicalScope.XmlLoadInfo.StateTransitionFilename = stateTransitionFilename;
				}
				else
					// This code must use { and } brackets since the first character cannot be a comma or the DynamicSyntaxLanguage will think it means to search the assembly that is the same as the language definition filename
					lexicalScope.XmlLoadInfo.StateTransitionFilename = "{" + stateTransitionLanguageKey + "}";
				
				// Extract the back color for the child language
				string backColorAttributeValue = reader.GetAttribute("ChildLanguageBackColor");
				if ((backColorAttributeValue != null) && (backColorAttributeValue.ToLower() != "default"))
					// Need to use the ToColor method so the color is converted to a proper NamedColor if possible
					lexicalScope.XmlLoadInfo.StateTransitionChildLanguageBackColor = QuaneniaSoftware.Drawing.UIColor.FromWebColor(backColorAttributeValue).ToColor();
			}

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ExplicitPatternGroup":
								lexicalScope.XmlLoadInfo.StateTransitionLexicalPatternGroup = DeserializeExplicitPatternGroup(language, reader);
								break;
							case "RegexPatternGroup":
								lexicalScope.XmlLoadInfo.StateTransitionLexicalPatternGroup = DeserializeRegexPatternGroup(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "StateTransition");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// Both requirements are checked after the children have been read. The pattern group
			// may be either explicit or regex; if more than one is given, the last one is kept.
			if (lexicalScope.XmlLoadInfo.StateTransitionLexicalStateKey == null) this.ThrowException(language, reader, "A state must be specified for each scope state transition.");
			if (lexicalScope.XmlLoadInfo.StateTransitionLexicalPatternGroup == null) this.ThrowException(language, reader, "A single pattern group is required for each scope state transition.");
		}

		/// <summary>
		/// Deserializes a HighlightingStyle.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeStyle(DynamicSyntaxLanguage language, XmlTextReader reader) {
			string highlightingStyleKey = CheckRequiredAttribute(language, reader, "Style", "Key");
			
			// Extract the name
			string name = reader.GetAttribute("Name");
			
			// Extract the foreground color
			string foreColor = reader.GetAttribute("ForeColor");
			// When no color is given, the fore color defaults to "Black" and the back color to
			// "Default".
			if (foreColor == null) foreColor = "Black";
			
			// Extract the background color
			string backColor = reader.GetAttribute("BackColor");
			if (backColor == null) backColor = "Default";
	
			// Create an instance of the highlighting style and populate essential information
			HighlightingStyle highlightingStyle = new HighlightingStyle(highlightingStyleKey, name, foreColor, backColor);
			
			// Extract the bold attribute
			string boldAttributeValue = reader.GetAttribute("Bold");
			// These Enum.Parse calls are not caught. A bad Bold, border, line style or weight
			// value ends the load with the parse exception itself, without the line position that
			// ThrowException adds. The parse ignores case.
			if (boldAttributeValue != null) highlightingStyle.Bold = (DefaultableBoolean)Enum.Parse(typeof(DefaultableBoolean), boldAttributeValue, true);
			
			// Extract the border attributes
			string borderColorAttributeValue = reader.GetAttribute("BorderColor");
			if (borderColorAttributeValue != null) 
				// Need to use the ToColor method so the color is converted to a proper NamedColor if possible
				highlightingStyle.BorderColor = QuaneniaSoftware.Drawing.UIColor.FromWebColor(borderColorAttributeValue).ToColor();
			string borderCornerStyleAttributeValue = reader.GetAttribute("BorderCornerStyle");
			if (borderCornerStyleAttributeValue != null) highlightingStyle.BorderCornerStyle = (HighlightingStyleBorderCornerStyle)Enum.Parse(typeof(HighlightingStyleBorderCornerStyle), borderCornerStyleAttributeValue, true);
			string borderStyleAttributeValue = reader.GetAttribute("BorderStyle");
			if (borderStyleAttributeValue != null) highlightingStyle.BorderStyle = (HighlightingStyleLineStyle)Enum.Parse(typeof(HighlightingStyleLineStyle), borderStyleAttributeValue, true);
			
			// Extract the cursor name
			highlightingStyle.CursorName = reader.GetAttribute("CursorName");
			string cursorModifierKeysAttributeValue = reader.GetAttribute("CursorModifierKeys");
			if (cursorModifierKeysAttributeValue != null) {
				try {
					highlightingStyle.CursorModifierKeys = (QuaneniaSoftware.WinUICore.Input.ModifierKeys)Enum.Parse(typeof(QuaneniaSoftware.WinUICore.Input.ModifierKeys), cursorModifierKeysAttributeValue);
				}
				catch {}
			}
			
			// Extract the font family name
			highlightingStyle.FontFamilyName = reader.GetAttribute("FontFamilyName");
			
			// Extract the font size
			string fontSizeAttributeValue = reader.GetAttribute("FontSize");
			// float.Parse uses the current culture, so the decimal separator follows the machine's
			// settings.
			if (fontSizeAttributeValue != null) highlightingStyle.FontSize = float.Parse(fontSizeAttributeValue);
			
			// Extract the italic attribute
			string italicAttributeValue = reader.GetAttribute("Italic");
			if (italicAttributeValue != null) highlightingStyle.Italic = (DefaultableBoolean)Enum.Parse(typeof(DefaultableBoolean), italicAttributeValue, true);
			
			// Extract the strike out attributes
			string strikeOutColorAttributeValue = reader.GetAttribute("StrikeOutColor");
			if (strikeOutColorAttributeValue != null) 
				// Need to use the ToColor method so the color is converted to a proper NamedColor if possible
				highlightingStyle.StrikeOutColor = QuaneniaSoftware.Drawing.UIColor.FromWebColor(strikeOutColorAttributeValue).ToColor();
			string strikeOutStyleAttributeValue = reader.GetAttribute("StrikeOutStyle");
			if (strikeOutStyleAttributeValue != null) highlightingStyle.StrikeOutStyle = (HighlightingStyleLineStyle)Enum.Parse(typeof(HighlightingStyleLineStyle), strikeOutStyleAttributeValue, true);
			string strikeOutWeightAttributeValue = reader.GetAttribute("StrikeOutWeight");
			if (strikeOutWeightAttributeValue != null) highlightingStyle.StrikeOutWeight = (HighlightingStyleLineWeight)Enum.Parse(typeof(HighlightingStyleLineWeight), strikeOutWeightAttributeValue, true);
			
			// Extract the underline attributes
			string underlineColorAttributeValue = reader.GetAttribute("UnderlineColor");
			if (underlineColorAttributeValue != null) 
				// Need to use the ToColor method so the color is converted to a proper NamedColor if possible
				highlightingStyle.UnderlineColor = QuaneniaSoftware.Drawing.UIColor.FromWebColor(underlineColorAttributeValue).ToColor();
			string underlineStyleAttributeValue = reader.GetAttribute("UnderlineStyle");
			// The older Underline attribute is accepted when UnderlineStyle is missing. Its "true"
			// and "false" values, in any case, become Solid and None.
			if (underlineStyleAttributeValue == null) underlineStyleAttributeValue = reader.GetAttribute("Underline");
			if (underlineStyleAttributeValue != null) {
				// Verify this is not older style data
				switch (underlineStyleAttributeValue.ToLower()) {
					case "true":
						underlineStyleAttributeValue = "Solid";
						break;
					case "false":
						underlineStyleAttributeValue = "None";
						break;
				}
				highlightingStyle.UnderlineStyle = (HighlightingStyleLineStyle)Enum.Parse(typeof(HighlightingStyleLineStyle), underlineStyleAttributeValue, true);
			}
			string underlineWeightAttributeValue = reader.GetAttribute("UnderlineWeight");
			if (underlineWeightAttributeValue != null) highlightingStyle.UnderlineWeight = (HighlightingStyleLineWeight)Enum.Parse(typeof(HighlightingStyleLineWeight), underlineWeightAttributeValue, true);
			
			// Add the style to the parent collection
			language.HighlightingStyles.Add(highlightingStyle);

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Style");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes the HighlightingStyles.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeStyles(DynamicSyntaxLanguage language, XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "Style":
								DeserializeStyle(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Styles");
								break;
						}
					}
					reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Deserializes a SyntaxLanguage.
		/// </summary>
		/// <param name="designerHost">The <see cref="IDesignerHost"/> instance that owns this language.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="path">The pre-parsed path of the source XML file.</param>
		/// <param name="targetLanguage">The target <see cref="DynamicSyntaxLanguage"/> to deserialize into.</param>
		/// <returns>The DynamicSyntaxLanguage instance that was loaded.</returns>
		private DynamicSyntaxLanguage DeserializeSyntaxLanguage(IDesignerHost designerHost, XmlTextReader reader, string path, DynamicSyntaxLanguage targetLanguage) {
			// Extract the language key
			string languageKey = CheckRequiredAttribute(null, reader, "SyntaxLanguage", "Key");

			// Verify the language definition version
			string languageDefinitionVersion = CheckRequiredAttribute(null, reader, "SyntaxLanguage", "LanguageDefinitionVersion");
			// The version must match "4.0" exactly as a string. For example, "4" or "4.00" is
			// refused.
			if (languageDefinitionVersion != LanguageDefinitionVersion)
				this.ThrowException(null, reader, "This serializer can only read languages with a language definition version of '" + DynamicSyntaxLanguageXmlSerializer.LanguageDefinitionVersion + "' and the current language's version is '" + languageDefinitionVersion + "'.");

			// Extract the secure attribute
			bool secure = true;
			// Secure is required, but a value that cannot be parsed still leaves secure set to
			// true.
			string secureAttributeValue = CheckRequiredAttribute(null, reader, "SyntaxLanguage", "Secure");
			try {
				secure = Boolean.Parse(secureAttributeValue);
			}
			catch {}

			// Extract the syntax language type name
			string syntaxLanguageTypeName = reader.GetAttribute("SyntaxLanguageTypeName");

			// Create an instance of the appropriate DynamicSyntaxLanguage sub-class that was requested
			DynamicSyntaxLanguage language = targetLanguage;
			// A target language supplied by the caller is filled in place. SyntaxLanguageTypeName
			// is then not used to create a new instance.
			if (language == null) {
				if (syntaxLanguageTypeName != null) {
					Type dslType = GetType(syntaxLanguageTypeName);
					if (dslType == null)
						this.ThrowException(null, reader, string.Format("The syntax language type '{0}' could not be loaded.  Please see the 'Troubleshooting' topic in the documentation for details on how to resolve this error.", syntaxLanguageTypeName));
					if (!dslType.IsSubclassOf(typeof(DynamicSyntaxLanguage)))
						this.ThrowException(null, reader, string.Format("The syntax language type '{0}' must be a sub-class of 'DynamicSyntaxLanguage'.", syntaxLanguageTypeName));
					// With a designer host, the language is created as a component of that host.
					// Otherwise a public constructor with no parameters is required.
					if (designerHost != null) 
						language = (DynamicSyntaxLanguage)designerHost.CreateComponent(dslType);
					else {
						try {
							language = (DynamicSyntaxLanguage)Activator.CreateInstance(dslType, new object[] { });
						}
						catch (Exception e) {
							this.ThrowException(null, reader, string.Format("An instance of the syntax language type '{0}' could not be created.  Please ensure that a public constructor exists with the same parameters as the base 'DynamicSyntaxLanguage' class.  The problem that occurred was:\r\n{1}", syntaxLanguageTypeName, e.Message));
						}
					}
				}
				else {
					if (designerHost != null) 
						language = (DynamicSyntaxLanguage)designerHost.CreateComponent(typeof(DynamicSyntaxLanguage));
					else
						language = new DynamicSyntaxLanguage();
				}
			}

			// Make sure the language isn't secure if we are in design mode (it may have been serialized in secure mode)
			language.SetKey(languageKey);
			// A language is never marked secure when a designer host is present, even if the file
			// says Secure="True".
			language.SetSecure(secure && (designerHost == null));
			
			language.XmlLoadInfo = new DynamicSyntaxLanguageXmlLoadInfo();
			// This cast requires the language's WordBreakFinder to be a DefaultWordBreakFinder.
			DefaultWordBreakFinder wordBreakFinder = (DefaultWordBreakFinder)language.WordBreakFinder;

			// Store the path and filename for use later when resolving child language references
			if (path != null) {
				// The path is split into a file name and a directory ending in a backslash. For
				// example, "C:\Langs\CSharp.xml" gives Filename "CSharp.xml" and Path "C:\Langs\".
				// ThrowException later joins these two parts back together.
				language.XmlLoadInfo.Filename = Path.GetFileName(path);
				path = Path.GetDirectoryName(path);
				if (!path.EndsWith("\\")) path += "\\";
			}
			language.XmlLoadInfo.Path = path;

			// Extract the word contains additional characters
			string wordContainsAdditionalCharactersAttributeValue = reader.GetAttribute("WordContainsAdditionalCharacters");
			if (wordContainsAdditionalCharactersAttributeValue != null) {
				// A new CharClass replaces the existing set rather than adding to it. Each
				// character of the attribute becomes one member of the set.
				wordBreakFinder.WordContainsAdditionalCharacters = new CharClass();
				foreach (char c in wordContainsAdditionalCharactersAttributeValue)
					wordBreakFinder.WordContainsAdditionalCharacters.Add(c);
			}

			// Extract the word standalone characters
			string wordStandaloneCharactersAttributeValue = reader.GetAttribute("WordStandaloneCharacters");
			if (wordStandaloneCharactersAttributeValue != null) {
				wordBreakFinder.WordStandaloneCharacters = new CharClass();
				foreach (char c in wordStandaloneCharactersAttributeValue)
					wordBreakFinder.WordStandaloneCharacters.Add(c);
			}

			// Extract the state and token ID types
			string stateIDTypeNameAttributeValue = reader.GetAttribute("StateIDTypeName");
			// The ID types must be known before States is read, because the state and token
			// lookups by name depend on them. That is why they are taken from attributes of the
			// language element itself.
			if (stateIDTypeNameAttributeValue != null) {
				language.LexicalStateIDType = GetType(stateIDTypeNameAttributeValue);
				if (language.LexicalStateIDType == null) 
					this.ThrowException(language, reader, string.Format("The state ID type '{0}' could not be loaded.", stateIDTypeNameAttributeValue));
			}
			string tokenIDTypeNameAttributeValue = reader.GetAttribute("TokenIDTypeName");
			if (tokenIDTypeNameAttributeValue != null) {
				language.TokenIDType = GetType(tokenIDTypeNameAttributeValue);
				if (language.TokenIDType == null) 
					this.ThrowException(language, reader, string.Format("The token ID type '{0}' could not be loaded.", tokenIDTypeNameAttributeValue));
			}

			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "ExampleText":
								DeserializeExampleText(language, reader);
								break;
							case "Macros":
								DeserializeMacros(language, reader);
								break;
							case "Properties":
								DeserializeProperties(language, reader);
								break;
							case "States":
								DeserializeStates(language, reader);
								break;
							case "Styles":
								DeserializeStyles(language, reader);
								break;
							case "Triggers":
								DeserializeTriggers(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "SyntaxLanguage");
								break;
						}
					}
					reader.Read();
				}
			}

			// Make sure the default state has been defined
			if (!language.LexicalStates.Contains("DefaultState")) this.ThrowException(language, reader, "No 'DefaultState' was located within the language.");
			// Every language must define a state keyed "DefaultState". It becomes the language's
			// starting state, and child language transitions enter through it.
			language.DefaultLexicalState = language.LexicalStates["DefaultState"];
			return language;
		}
		
		/// <summary>
		/// Deserializes SyntaxLanguages.
		/// </summary>
		/// <param name="designerHost">The <see cref="IDesignerHost"/> instance that owns this language.</param>
		/// <param name="languages">The SyntaxLanguageCollection to which the parsed languages should be added.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		/// <param name="path">The pre-parsed path of the source XML file.</param>
		/// <param name="targetLanguage">The target <see cref="DynamicSyntaxLanguage"/> to deserialize into.</param>
		private void DeserializeSyntaxLanguages(IDesignerHost designerHost, SyntaxLanguageCollection languages, XmlTextReader reader, string path, DynamicSyntaxLanguage targetLanguage) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "SyntaxLanguage":
								languages.Add(DeserializeSyntaxLanguage(designerHost, reader, path, targetLanguage));
								// Only the first language in the file fills the target passed in
								// by the caller. Each later language gets a new instance.
								targetLanguage = null;	// So we use the new SyntaxLanguage instance for the subsequent languages
								break;
							default:
								this.ThrowUnrecognizedTagException(null, reader, "SyntaxLanguages");
								break;
						}
					}
					reader.Read();
				}
			}
			
			// Verify that at least one language was defined
			if (languages.Count == 0) this.ThrowException(null, reader, "No languages were specified within the language definition.");
		}

		/// <summary>
		/// Deserializes Triggers.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being deserialized.</param>
		/// <param name="reader">The XmlTextReader to use.</param>
		private void DeserializeTriggers(DynamicSyntaxLanguage language, XmlTextReader reader) {
			if (!reader.IsEmptyElement) {
				int subtreeDepth = reader.Depth;
				reader.Read();
				while (!reader.EOF && (reader.Depth > subtreeDepth)) {
					if (reader.NodeType == XmlNodeType.Element) {
						switch (reader.Name) {
							case "AutoReplaceTrigger":
								DeserializeAutoReplaceTrigger(language, reader);
								break;
							case "KeyPressTrigger":
								DeserializeKeyPressTrigger(language, reader);
								break;
							default:
								this.ThrowUnrecognizedTagException(language, reader, "Triggers");
								break;
						}
					}
					reader.Read();
				}
			}
		}

		/// <summary>
		/// Checks to see if the specified state ID on the specified lexical state is the default ID based on its key
		/// and the available lexical state ID type values.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being serialized.</param>
		/// <param name="stateKey">The key of the lexical state.</param>
		/// <param name="stateID">The state ID to check.</param>
		/// <returns>
		/// Returns null if the state key resolves to the specified state ID on the lexical state ID type, else returns the specified state ID.
		/// </returns>
		private string GetStateIDAttributeValue(DynamicSyntaxLanguage language, string stateKey, int stateID) {
			if (language.LexicalStateIDType != null) {
				// Ensure the specified state key does not resolve to the specified state ID on the lexical state ID type
				foreach(FieldInfo field in language.LexicalStateIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							if ((int)field.GetValue(null) == stateID) {
								// This is the same name rule the reader applies: the field name
								// equals the key, or equals the key with a trailing "State"
								// removed. For example, key "CommentState" matches a field named
								// "Comment". A null return means the ID can be left out of the
								// XML.
								if ((field.Name == stateKey) || 
									((stateKey.Length > 5) && (stateKey.EndsWith("State")) && (field.Name == stateKey.Substring(0, stateKey.Length - 5)))) {
									return null;
								}
							}
						}
					}
				}
			}
			return stateID.ToString();
		}

		/// <summary>
		/// Checks to see if the specified token ID on the specified lexical state is the default ID based on its key
		/// and the available token ID type values.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being serialized.</param>
		/// <param name="tokenKey">The key of the token.</param>
		/// <param name="tokenID">The token ID to check.</param>
		/// <returns>
		/// Returns null if the token key resolves to the specified token ID on the lexical token ID type, else returns the specified token ID.
		/// </returns>
		private string GetTokenIDAttributeValue(DynamicSyntaxLanguage language, string tokenKey, int tokenID) {
			if (language.TokenIDType != null) {
				// Ensure the specified token key does not resolve to the specified token ID on the lexical token ID type
				foreach(FieldInfo field in language.TokenIDType.GetFields()) {
					if (field.IsStatic) {
						if (field.FieldType.IsEnum || (field.IsLiteral && (field.FieldType == typeof(int)))) {
							if ((int)field.GetValue(null) == tokenID) {
								// This matches the reader's token rule: key "StringToken" matches
								// a field named "String" or "StringToken". Only a field that has
								// both a matching name and an equal value lets the ID be left out.
								if ((field.Name == tokenKey) || 
									((tokenKey.Length > 5) && (tokenKey.EndsWith("Token")) && (field.Name == tokenKey.Substring(0, tokenKey.Length - 5)))) {
									return null;
								}
							}
						}
					}
				}
			}
			return tokenID.ToString();
		}

		/// <summary>
		/// Loads a <see cref="Type"/> given the full name of the type.
		/// </summary>
		/// <param name="fullTypeName">The full type name.</param>
		/// <returns>A <see cref="Type"/> instance.</returns>
		internal static Type GetType(string fullTypeName) {
			// We need to loaded specified assemblies to support the use of assembly qualified names on types that are declared publically
			// If we load based on the assembly name instead of just the type, then it will search for the assembly on the disk and not locate it

			int commaIndex = fullTypeName.IndexOf(',');
			// A name without an assembly part is looked up only in DefaultSyntaxLanguageAssembly.
			// If that assembly is not set, the result is null, which callers report as a type that
			// could not be loaded.
			if (commaIndex == -1) {
				if (DynamicSyntaxLanguage.DefaultSyntaxLanguageAssembly != null)
					return DynamicSyntaxLanguage.DefaultSyntaxLanguageAssembly.GetType(fullTypeName, false, true);
				else
					return null;
			}
			
			// The type name
			string typeName = fullTypeName.Substring(0, commaIndex).Trim();

			// The type assembly name, which may or may not contain a version
			string typeAssemblyName = fullTypeName.Substring(commaIndex + 1).Trim().ToLower();
			// A trailing comma is added so that the prefix match further down compares whole
			// assembly names. For example, "mylib" becomes "mylib,", which matches "mylib,
			// version=..." but not "mylibextra, ...". The comparison is done in lower case.
			if (typeAssemblyName.IndexOf(',') == -1) typeAssemblyName += ",";

			// Does the assembly name refer to a .NET 2.0 build?
			bool isDotNet20 = (typeAssemblyName.IndexOf("net20", StringComparison.Ordinal) != -1);

			// Search through the AppDomain to find the specified assembly            
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
				// Assemblies already loaded in the AppDomain are searched first. The type name
				// lookup ignores case, because GetType is called with ignoreCase set to true.
				if (assembly.FullName.ToLower().StartsWith(typeAssemblyName)) 
					return assembly.GetType(typeName, false, true);
				else if (isDotNet20 && assembly.FullName.ToLower().StartsWith(typeAssemblyName.Replace("net20", "net11"))) {
					return assembly.GetType(typeName, false, true);
				}
			}

			// Revert to the default load algorithm
			return Type.GetType(fullTypeName, false, true);
		}

		/// <summary>
		/// Serializes a SyntaxLanguage (and potentially it's children).
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being serialized.</param>
		/// <param name="writer">The XmlTextWriter to use.</param>
		/// <param name="languagesSerialized">A StringCollection of languages that have already been serialized.</param>
		private void SerializeInternal(DynamicSyntaxLanguage language, XmlTextWriter writer, StringCollection languagesSerialized) {
			// Every child language reached through a state or a scope transition is added here. It
			// may be added more than once; the languagesSerialized check at the top of the
			// recursive call skips any repeats.
			ArrayList childLanguages = new ArrayList();
			
			// Just in case the language is nested more than once (shouldn't happen unless one of the lexical states doesn't specify a child language during deserialization)
			if (languagesSerialized.Contains(language.Key)) return;
			
			// Track the language we are serializing
			languagesSerialized.Add(language.Key);

			// Each language is written as its own SyntaxLanguage element. Child languages found
			// while writing the states are collected in childLanguages and written after this
			// element closes, so they end up as siblings under the SyntaxLanguages root rather
			// than nested inside this language.
			writer.WriteComment(string.Format(" {0} Language Definition ", language.Key));
			writer.WriteStartElement("SyntaxLanguage");
			writer.WriteAttributeString("Key", language.Key);
			writer.WriteAttributeString("LanguageDefinitionVersion", LanguageDefinitionVersion);
			writer.WriteAttributeString("Secure", language.Secure.ToString());
			
			// Serialize the word break finder properties
			if (language.WordBreakFinder is DefaultWordBreakFinder) {
				DefaultWordBreakFinder wordBreakFinder = (DefaultWordBreakFinder)language.WordBreakFinder;
				
				// Serialize the word contains additional characters
				if (wordBreakFinder.ShouldSerializeWordContainsAdditionalCharacters()) {
					string attributeValue = string.Empty;
					// CharClass stores ranges, so each interval is expanded back into its
					// individual characters. For example, an interval from 'a' to 'c' becomes
					// "abc", which the reader adds one character at a time.
					foreach(CharInterval charInterval in wordBreakFinder.WordContainsAdditionalCharacters)
						for (int i = charInterval.Start; i <= charInterval.End; i++) 
							attributeValue +=(Char)i;
					
					writer.WriteAttributeString("WordContainsAdditionalCharacters", attributeValue);
				}
				
				// Serialize the word standalone characters
				if (wordBreakFinder.ShouldSerializeWordStandaloneCharacters()) {
					string attributeValue = string.Empty;
					foreach(CharInterval charInterval in wordBreakFinder.WordStandaloneCharacters)
						for (int i = charInterval.Start; i <= charInterval.End; i++) 
							attributeValue +=(Char)i;

					writer.WriteAttributeString("WordStandaloneCharacters", attributeValue);
				}
			}

			// Serialize the custom language type if one is being used
			if (language.GetType() != typeof(DynamicSyntaxLanguage)) {
				string assemblyName = language.GetType().Assembly.FullName;
				int commaIndex = assemblyName.IndexOf(',');
				// Only the simple assembly name is kept. For example, "MyLib, Version=...,
				// Culture=..." becomes "MyLib". GetType then matches it by prefix against the
				// assemblies already loaded.
				if (commaIndex > 0) assemblyName = assemblyName.Substring(0, commaIndex);
				writer.WriteAttributeString("SyntaxLanguageTypeName", string.Format("{0}, {1}", language.GetType().FullName, assemblyName));
			}
			
			// Serialize the state and token ID types if they are being used
			if (language.LexicalStateIDType != null) {
				string assemblyName = language.LexicalStateIDType.Assembly.FullName;
				int commaIndex = assemblyName.IndexOf(',');
				if (commaIndex > 0) assemblyName = assemblyName.Substring(0, commaIndex);
				writer.WriteAttributeString("StateIDTypeName", string.Format("{0}, {1}", language.LexicalStateIDType.FullName, assemblyName));
			}
			if (language.TokenIDType != null) {
				string assemblyName = language.TokenIDType.Assembly.FullName;
				int commaIndex = assemblyName.IndexOf(',');
				if (commaIndex > 0) assemblyName = assemblyName.Substring(0, commaIndex);
				writer.WriteAttributeString("TokenIDTypeName", string.Format("{0}, {1}", language.TokenIDType.FullName, assemblyName));
			}

			// Write the namespace
			writer.WriteAttributeString("xmlns", DynamicSyntaxLanguageXmlSerializer.XmlNamespace);
			
			writer.WriteComment(" String Properties ");
			writer.WriteStartElement("Properties");
			foreach (SyntaxLanguageProperty property in language.Properties) {
				writer.WriteStartElement("Property");
				writer.WriteAttributeString("Key", property.Key);
				writer.WriteAttributeString("Value", property.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			
			writer.WriteComment(" Triggers ");
			writer.WriteStartElement("Triggers");
			foreach (Trigger trigger in language.Triggers) {
				if (trigger is AutoReplaceTrigger) {
					writer.WriteStartElement("AutoReplaceTrigger");
					writer.WriteAttributeString("Key", ((AutoReplaceTrigger)trigger).Key);
					// AllowGlobalLookup defaults to true when it is read, so only a false value
					// needs to be written.
					if (!((AutoReplaceTrigger)trigger).AllowGlobalLookup) writer.WriteAttributeString("AllowGlobalLookup", false.ToString());
					writer.WriteStartElement("AutoReplaceTriggerActivators");
					foreach (CharInterval charInterval in ((AutoReplaceTrigger)trigger).Characters) {
						for (int i = charInterval.Start; i <= charInterval.End; i++) {
							writer.WriteStartElement("AutoReplaceTriggerActivator");
							writer.WriteAttributeString("Character", ((char)i).ToString());
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
					writer.WriteStartElement("AutoReplaceTriggerValidStates");
					foreach (DynamicLexicalState validState in ((AutoReplaceTrigger)trigger).ValidLexicalStates) {
						writer.WriteStartElement("AutoReplaceTriggerValidState");
						writer.WriteAttributeString("State", validState.Key);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else if (trigger is KeyPressTrigger) {
					writer.WriteStartElement("KeyPressTrigger");
					writer.WriteAttributeString("Key", ((KeyPressTrigger)trigger).Key);
					// AllowInReadOnlyMode defaults to false when it is read, so only a true value
					// needs to be written.
					if (((KeyPressTrigger)trigger).AllowInReadOnlyMode) writer.WriteAttributeString("AllowInReadOnlyMode", true.ToString());
					writer.WriteAttributeString("Character", ((KeyPressTrigger)trigger).Character.ToString());
					writer.WriteStartElement("KeyPressTriggerValidStates");
					foreach (DynamicLexicalState validState in ((KeyPressTrigger)trigger).ValidLexicalStates) {
						writer.WriteStartElement("KeyPressTriggerValidState");
						writer.WriteAttributeString("State", validState.Key);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
			}
			writer.WriteEndElement();

			writer.WriteComment(" Highlighting Styles ");
			writer.WriteStartElement("Styles");
			foreach (HighlightingStyle highlightingStyle in language.HighlightingStyles) {
				writer.WriteStartElement("Style");
				writer.WriteAttributeString("Key", highlightingStyle.Key);
				writer.WriteAttributeString("Name", highlightingStyle.Name);
				// Only write values that differ from their defaults
				if (highlightingStyle.ForeColor != Color.Empty) writer.WriteAttributeString("ForeColor", string.Format("#{0:X2}{1:X2}{2:X2}", highlightingStyle.ForeColor.R, highlightingStyle.ForeColor.G, highlightingStyle.ForeColor.B));
				if (highlightingStyle.BackColor != Color.Empty) writer.WriteAttributeString("BackColor", string.Format("#{0:X2}{1:X2}{2:X2}", highlightingStyle.BackColor.R, highlightingStyle.BackColor.G, highlightingStyle.BackColor.B));
				if (highlightingStyle.Bold != DefaultableBoolean.Default) writer.WriteAttributeString("Bold", highlightingStyle.Bold.ToString());
				if (highlightingStyle.BorderColor != Color.Empty) writer.WriteAttributeString("BorderColor", string.Format("#{0:X2}{1:X2}{2:X2}", highlightingStyle.BorderColor.R, highlightingStyle.BorderColor.G, highlightingStyle.BorderColor.B));
				if (highlightingStyle.BorderCornerStyle != HighlightingStyleBorderCornerStyle.Default) writer.WriteAttributeString("BorderCornerStyle", highlightingStyle.BorderCornerStyle.ToString());
				if (highlightingStyle.BorderStyle != HighlightingStyleLineStyle.Default) writer.WriteAttributeString("BorderStyle", highlightingStyle.BorderStyle.ToString());
				if (highlightingStyle.CursorName != null) writer.WriteAttributeString("CursorName", highlightingStyle.CursorName);
				// Control is treated as the default modifier, so it is written only when the value
				// differs from Control.
				if (highlightingStyle.CursorModifierKeys != QuaneniaSoftware.WinUICore.Input.ModifierKeys.Control) writer.WriteAttributeString("CursorModifierKeys", highlightingStyle.CursorModifierKeys.ToString());
				if (highlightingStyle.FontFamilyName != null) writer.WriteAttributeString("FontFamilyName", highlightingStyle.FontFamilyName);
				if (highlightingStyle.FontSize != 0) writer.WriteAttributeString("FontSize", highlightingStyle.FontSize.ToString());
				if (highlightingStyle.Italic != DefaultableBoolean.Default) writer.WriteAttributeString("Italic", highlightingStyle.Italic.ToString());
				if (highlightingStyle.StrikeOutColor != Color.Empty) writer.WriteAttributeString("StrikeOutColor", string.Format("#{0:X2}{1:X2}{2:X2}", highlightingStyle.StrikeOutColor.R, highlightingStyle.StrikeOutColor.G, highlightingStyle.StrikeOutColor.B));
				if (highlightingStyle.StrikeOutStyle != HighlightingStyleLineStyle.Default) writer.WriteAttributeString("StrikeOutStyle", highlightingStyle.StrikeOutStyle.ToString());
				if (highlightingStyle.StrikeOutWeight != HighlightingStyleLineWeight.Default) writer.WriteAttributeString("StrikeOutWeight", highlightingStyle.StrikeOutWeight.ToString());
				if (highlightingStyle.UnderlineColor != Color.Empty) writer.WriteAttributeString("UnderlineColor", string.Format("#{0:X2}{1:X2}{2:X2}", highlightingStyle.UnderlineColor.R, highlightingStyle.UnderlineColor.G, highlightingStyle.UnderlineColor.B));
				if (highlightingStyle.UnderlineStyle != HighlightingStyleLineStyle.Default) writer.WriteAttributeString("UnderlineStyle", highlightingStyle.UnderlineStyle.ToString());
				if (highlightingStyle.UnderlineWeight != HighlightingStyleLineWeight.Default) writer.WriteAttributeString("UnderlineWeight", highlightingStyle.UnderlineWeight.ToString());
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteComment(" Macros ");
			writer.WriteStartElement("Macros");
			foreach (LexicalMacro lexicalMacro in language.LexicalMacros) {
				writer.WriteStartElement("Macro");
				writer.WriteAttributeString("Key", lexicalMacro.Key);
				writer.WriteAttributeString("Value", lexicalMacro.Pattern);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			
			writer.WriteComment(" States ");
			writer.WriteStartElement("States");
			foreach (DynamicLexicalState lexicalState in language.LexicalStates) {
				writer.WriteComment(string.Format(" {0} State ", lexicalState.Key));
				writer.WriteStartElement("State");
				writer.WriteAttributeString("Key", lexicalState.Key);
				// The ID attribute is left out when it is 0, which is the reader's default. It is
				// also left out when the state key resolves to the same ID on LexicalStateIDType,
				// because the reader looks it up by name in that case.
				if (lexicalState.ID != 0) {
					string attributeValue = GetStateIDAttributeValue(language, lexicalState.Key, lexicalState.ID);
					if (attributeValue != null) writer.WriteAttributeString("ID", attributeValue);
				}
				writer.WriteAttributeString("TokenKey", lexicalState.DefaultTokenKey);
				if (lexicalState.DefaultTokenID != 0) {
					string attributeValue = GetTokenIDAttributeValue(language, lexicalState.DefaultTokenKey, lexicalState.DefaultTokenID);
					if (attributeValue != null) writer.WriteAttributeString("TokenID", attributeValue);
				}
				writer.WriteAttributeString("Style", lexicalState.DefaultHighlightingStyle.Key);
				// A state-level transition is written with a Language attribute. On load this
				// becomes "{key}", which is resolved against the other languages in the same file.
				if (lexicalState.LexicalStateTransitionLexicalState != null) {
					writer.WriteAttributeString("Language", lexicalState.LexicalStateTransitionLexicalState.Language.Key);
					if (lexicalState.LexicalStateTransitionLexicalState.Language.BackColor != Color.Empty)
						writer.WriteAttributeString("ChildLanguageBackColor", string.Format("#{0:X2}{1:X2}{2:X2}", lexicalState.LexicalStateTransitionLexicalState.Language.BackColor.R, lexicalState.LexicalStateTransitionLexicalState.Language.BackColor.G, lexicalState.LexicalStateTransitionLexicalState.Language.BackColor.B));
					childLanguages.Add(lexicalState.LexicalStateTransitionLexicalState.Language);
				}
				if (lexicalState.LexicalScopes.Count > 0) {
					writer.WriteComment(" Scopes ");
					writer.WriteStartElement("Scopes");
					foreach (DynamicLexicalScope lexicalScope in lexicalState.LexicalScopes) {
						writer.WriteStartElement("Scope");
						if (!lexicalScope.AncestorEndScopeCheckEnabled) writer.WriteAttributeString("AncestorEndScopeCheckEnabled", "False");
						// BracketHighlight is written only when the start and end groups point at
						// each other as brackets. That mutual link is what the BracketHighlight
						// flag describes when the XML is read back.
						if ((lexicalScope.StartLexicalPatternGroup != null) && (lexicalScope.EndLexicalPatternGroup != null) && (lexicalScope.StartLexicalPatternGroup.EndBracket == lexicalScope.EndLexicalPatternGroup) && (lexicalScope.EndLexicalPatternGroup.StartBracket == lexicalScope.StartLexicalPatternGroup)) 
							writer.WriteAttributeString("BracketHighlight", true.ToString());
						SerializePatternGroup(language, writer, lexicalScope.StartLexicalPatternGroup);
						SerializePatternGroup(language, writer, lexicalScope.EndLexicalPatternGroup);
						if (lexicalScope.LexicalStateTransition != null) {
							writer.WriteStartElement("StateTransition");
							writer.WriteAttributeString("Language", lexicalScope.LexicalStateTransition.ChildLexicalState.Language.Key);
							if (lexicalScope.LexicalStateTransition.ChildLexicalState.Language.BackColor != Color.Empty)
								writer.WriteAttributeString("ChildLanguageBackColor", string.Format("#{0:X2}{1:X2}{2:X2}", lexicalScope.LexicalStateTransition.ChildLexicalState.Language.BackColor.R, lexicalScope.LexicalStateTransition.ChildLexicalState.Language.BackColor.G, lexicalScope.LexicalStateTransition.ChildLexicalState.Language.BackColor.B));
							childLanguages.Add(lexicalScope.LexicalStateTransition.ChildLexicalState.Language);
							// Only the end group of the child scope is written. On load it becomes
							// the StateTransition's pattern group, which the reader requires.
							SerializePatternGroup(language, writer, ((DynamicLexicalScope)lexicalScope.LexicalStateTransition.ChildLexicalScope).EndLexicalPatternGroup);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				if (lexicalState.LexicalPatternGroups.Count > 0) {
					writer.WriteComment(" Pattern Groups ");
					writer.WriteStartElement("PatternGroups");
					foreach (LexicalPatternGroup lexicalPatternGroup in lexicalState.LexicalPatternGroups) {
						SerializePatternGroup(language, writer, lexicalPatternGroup);
					}
					writer.WriteEndElement();
				}
				if (lexicalState.ChildLexicalStates.Count > 0) {
					writer.WriteComment(" Child States ");
					writer.WriteStartElement("ChildStates");
					foreach (DynamicLexicalState childState in lexicalState.ChildLexicalStates) {
						// Only the key of each child state is written. On load it is resolved by
						// ResolveXmlLoadInfo after all languages have been read.
						writer.WriteStartElement("ChildState");
						writer.WriteAttributeString("Key", childState.Key);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			
			// The example text is written as CDATA. The reader accepts either CDATA or plain text
			// and trims the result.
			if (language.ExampleText != null) {
				writer.WriteComment(" Example Text ");
				writer.WriteStartElement("ExampleText");
				writer.WriteCData(language.ExampleText);
				writer.WriteEndElement();
			}
			
			writer.WriteEndElement();

			// Serialize any child languages this language may have that are referenced directly by a state
			foreach (DynamicSyntaxLanguage childLanguage in childLanguages) SerializeInternal(childLanguage, writer, languagesSerialized);
		}
		
		/// <summary>
		/// Serializes a LexicalPatternGroup.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being written.</param>
		/// <param name="writer">The <see cref="XmlTextWriter"/> to write to.</param>
		/// <param name="lexicalPatternGroup">The LexicalPatternGroup to serialize.</param>
		private void SerializePatternGroup(DynamicSyntaxLanguage language, XmlTextWriter writer, LexicalPatternGroup lexicalPatternGroup) {
			if (lexicalPatternGroup == null) return;
			
			// Determine the indent amount for pattern value lines
			int indentLevel = 7;

			// Write this pattern group
			writer.WriteStartElement(lexicalPatternGroup.PatternType.ToString() + "PatternGroup");
			// A group that belongs to a scope gets a Type attribute. The reader needs it to tell
			// start groups from end groups, and it rejects scope groups that lack one.
			if (lexicalPatternGroup.LexicalScope != null) {
				// Are we the start lexical pattern group on the scope?
				if (((DynamicLexicalScope)lexicalPatternGroup.LexicalScope).StartLexicalPatternGroup == lexicalPatternGroup)
					writer.WriteAttributeString("Type", "StartScope");
				else
					writer.WriteAttributeString("Type", "EndScope");
			}
			if (lexicalPatternGroup.Key != null) writer.WriteAttributeString("Key", lexicalPatternGroup.Key);
			writer.WriteAttributeString("TokenKey", lexicalPatternGroup.TokenKey);
			// The TokenID attribute is left out when it is 0, or when the token key already
			// resolves to the same ID through TokenIDType. In both cases the reader arrives at the
			// same value without it.
			if (lexicalPatternGroup.TokenID != 0) {
				string attributeValue = GetTokenIDAttributeValue(language, lexicalPatternGroup.TokenKey, lexicalPatternGroup.TokenID);
				if (attributeValue != null) writer.WriteAttributeString("TokenID", attributeValue);
			}
			// Style is omitted when the group uses its state's default style, so the reader falls
			// back to that default. Groups that have no state, such as scope groups, always write
			// it.
			if ((lexicalPatternGroup.LexicalState == null) || (lexicalPatternGroup.HighlightingStyle != lexicalPatternGroup.LexicalState.DefaultHighlightingStyle)) writer.WriteAttributeString("Style", lexicalPatternGroup.HighlightingStyle.Key);
			// A group with exactly one pattern stores it in the PatternValue attribute. The reader
			// uses PatternValue only when no child pattern elements were found, so this
			// round-trips without producing a duplicate.
			if (lexicalPatternGroup.Count == 1) writer.WriteAttributeString("PatternValue", lexicalPatternGroup[0].Pattern);
			if (lexicalPatternGroup.LookBehindPattern != null) writer.WriteAttributeString("LookBehind", lexicalPatternGroup.LookBehindPattern);
			if (lexicalPatternGroup.LookAheadPattern != null) writer.WriteAttributeString("LookAhead", lexicalPatternGroup.LookAheadPattern);
			if (lexicalPatternGroup.CaseSensitivity != CaseSensitivity.Insensitive) writer.WriteAttributeString("CaseSensitivity", lexicalPatternGroup.CaseSensitivity.ToString());
			if (lexicalPatternGroup.IsWhitespace) writer.WriteAttributeString("IsWhitespace", lexicalPatternGroup.IsWhitespace.ToString());
			if (lexicalPatternGroup.IsComment) writer.WriteAttributeString("IsComment", lexicalPatternGroup.IsComment.ToString());
			if (lexicalPatternGroup.IsContentDivider) writer.WriteAttributeString("IsContentDivider", lexicalPatternGroup.IsContentDivider.ToString());
			if (lexicalPatternGroup.StartBracket != null) writer.WriteAttributeString("StartBracket", lexicalPatternGroup.StartBracket.Key);
			if (lexicalPatternGroup.EndBracket != null) writer.WriteAttributeString("EndBracket", lexicalPatternGroup.EndBracket.Key);
			
			// Serialize multiple lexical patterns that are contained within the pattern group
			if (lexicalPatternGroup.Count > 1) {
				switch (lexicalPatternGroup.PatternType) {
					case LexicalPatternType.Explicit:
						bool isMultiLine = false;
						foreach (LexicalPattern lexicalPattern in lexicalPatternGroup) {
							// ExplicitPatterns text is split on spaces, tabs, CR and LF when it is
							// read. A pattern containing any of these characters, or a null
							// pattern, could not survive that split, so each pattern is written as
							// its own ExplicitPattern element instead.
							if ((lexicalPattern.Pattern == null) || (lexicalPattern.Pattern.IndexOfAny(new char[] {' ', '\t', '\r', '\n'}) != -1)) {
								isMultiLine = true;
								break;
							}
						}
						if (isMultiLine) {
							// Write each pattern on it's own line
							foreach (LexicalPattern lexicalPattern in lexicalPatternGroup) {
								writer.WriteStartElement("ExplicitPattern");
								writer.WriteAttributeString("Value", lexicalPattern.Pattern);
								writer.WriteEndElement();
							}
						}
						else {
							// Write the patterns all on one line
							writer.WriteStartElement("ExplicitPatterns");
							// The content opens with a line break and seven tabs. The closing line
							// uses one tab fewer, so the end tag lines up with the element's own
							// indentation.
							writer.WriteString("\r\n" + new string('\t', indentLevel));
							for (int i = 0; i < lexicalPatternGroup.Count; i++) {
								writer.WriteString(lexicalPatternGroup[i].Pattern + " ");
								// Ten patterns are written per line. At i = 9, 19, 29 and so on a
								// new indented line begins, unless that pattern is the last one.
								// This keeps the whitespace-separated list readable; the reader
								// ignores the extra whitespace.
								if ((i % 10 == 9) && (i != lexicalPatternGroup.Count - 1)) writer.WriteString("\r\n" + new string('\t', indentLevel));
							}
							writer.WriteString("\r\n" + new string('\t', indentLevel - 1));
							writer.WriteEndElement();
						}
						break;
					case LexicalPatternType.Regex:
						for (int i = 0; i < lexicalPatternGroup.Count; i++) {
							writer.WriteStartElement("RegexPattern");
							writer.WriteAttributeString("Value", lexicalPatternGroup[i].Pattern);
							writer.WriteEndElement();
						}
						break;
				}
			}

			writer.WriteEndElement();
		}
		
		/// <summary>
		/// Reports an error during the deserialization process.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being serialized.</param>
		/// <param name="reader">The <see cref="XmlTextReader"/> instance being used.</param>
		/// <param name="message">A message that describes the error.</param>
		private void ThrowException(DynamicSyntaxLanguage language, XmlTextReader reader, string message) {
			this.ThrowException(language, reader, message, null);
		}
		
		/// <summary>
		/// Reports an error during the deserialization process.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being serialized.</param>
		/// <param name="reader">The XmlTextReader instance being used.</param>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="innerException">The <see cref="Exception"/> that caused the error.</param>
		private void ThrowException(DynamicSyntaxLanguage language, XmlTextReader reader, string message, Exception innerException) {
			this.ThrowException(language, reader, message, innerException, true);
		}

		/// <summary>
		/// Reports an error during the deserialization process.
		/// </summary>
		/// <param name="language">The DynamicSyntaxLanguage being serialized.</param>
		/// <param name="reader">The <see cref="XmlTextReader"/> instance being used.</param>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="innerException">The <see cref="Exception"/> that caused the error.</param>
		/// <param name="showPosition">If <c>true</c>, will display the position in the exception.</param>
		private void ThrowException(DynamicSyntaxLanguage language, XmlTextReader reader, string message, Exception innerException, bool showPosition) {
			string languageSource = "Unknown Stream";
			string languageKey = "{Unknown}";
			
			// Extract the language identification information if available
			if (language != null) {
				languageKey = language.Key;
				// The source shown in the message is Path plus Filename when the language came
				// from a file. Otherwise the language key is shown, and the source stays "Unknown
				// Stream" when no language exists yet.
				if ((language.XmlLoadInfo.Path != null) && (language.XmlLoadInfo.Filename != null)) 
					languageSource = language.XmlLoadInfo.Path + language.XmlLoadInfo.Filename;
				else
					languageSource = "language " + language.Key;
			}

			// The message always names the language and the source. The line and position are
			// taken from the reader at the time of the throw, which is usually at or just after
			// the element that caused the problem.
			throw new InvalidLanguageDefinitionException("An error occurred while loading the DynamicSyntaxLanguage '" + languageKey + "':\r\n" + message + (showPosition ? "\r\nThe problem occurred near line " + reader.LineNumber + ", position " + reader.LinePosition : "") + "\r\nin " + languageSource + ".", innerException);
		}
		
		/// <summary>
		/// Reports an unrecognized tag error during the deserialization process.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being serialized.</param>
		/// <param name="reader">The <see cref="XmlTextReader"/> instance being used.</param>
		/// <param name="parentTagName">The name of the parent tag.</param>
		private void ThrowUnrecognizedTagException(DynamicSyntaxLanguage language, XmlTextReader reader, string parentTagName) {
			// The message names both the parent and the offending child, for example "The tag
			// 'Scopes' may not be parent to a 'State' tag."
			this.ThrowException(language, reader, "The tag '" + parentTagName + "' may not be parent to a '" + reader.Name + "' tag.");
		}

		/// <summary>
		/// Deserializes a <see cref="SyntaxLanguageCollection"/> from a stream reader.
		/// </summary>
		/// <param name="designerHost">The <see cref="IDesignerHost"/> instance that owns this language.</param>
		/// <param name="reader">The stream reader to use.</param>
		/// <param name="path">The pre-parsed path of the source XML file.</param>
		/// <param name="targetLanguage">The target <see cref="DynamicSyntaxLanguage"/> to deserialize into.</param>
		/// <returns>The languages that were loaded.</returns>
		internal SyntaxLanguageCollection Deserialize(IDesignerHost designerHost, XmlTextReader reader, string path, DynamicSyntaxLanguage targetLanguage) {
			return this.DeserializeInternal(designerHost, reader, path, targetLanguage);
		}

		/// <summary>
		/// Serializes a SyntaxLanguages file from a Language instance.
		/// </summary>
		/// <param name="language">The <see cref="DynamicSyntaxLanguage"/> being serialized.</param>
		/// <param name="writer">The XmlTextWriter to use.</param>
		internal void Serialize(DynamicSyntaxLanguage language, XmlTextWriter writer) {
			writer.WriteStartDocument();
			// The output root is always SyntaxLanguages, even for a single language. This lets any
			// child languages follow as siblings.
			writer.WriteStartElement("SyntaxLanguages");
			this.SerializeInternal(language, writer, new StringCollection());
			writer.WriteEndElement();
			writer.WriteEndDocument();
		}

	}
}
