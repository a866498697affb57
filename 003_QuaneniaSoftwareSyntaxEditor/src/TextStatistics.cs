using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Calculates statistics about some text and can show them in a window.
	/// </summary>
	public class TextStatistics
	{
		/// <summary>
		/// These counts hold the results of the last CalculateStatistics call and stay zero until
		/// it runs.
		/// </summary>
		private int characters;
		private int letters;
		private int lines;
		private int sentences;
		private int syllables;
		private int vowels;
		private int whitespaceCharacters;
		private int whitespaceLines;
		private int words;

		/// <summary>
		/// Initializes a new instance of the <see cref="TextStatistics" /> class.
		/// </summary>
		public TextStatistics()
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TextStatistics" /> class.
		/// </summary>
		/// <param name="text">The text to calculate statistics for.</param>
		public TextStatistics(string text)
		{
			this.CalculateStatistics(text);
		}

		/// <summary>
		/// Returns the number of syllables in a word.
		/// </summary>
		/// <param name="word">The word.</param>
		/// <returns>The number of syllables.</returns>
		private int CountSyllables(string word)
		{
			// Counts groups of adjacent vowels. For example, "reading" has the groups "ea" and
			// "i", so it counts as 2.
			bool isPreviousCharacterVowel = false;
			int wordLength = word.Length;
			int syllables = 0;

			// Circumvent processing for small words
			if (wordLength <= 3) return 1;

			// Make uppercase
			word = word.ToUpper();

			for (int i = 0; i < wordLength; i++)
			{
				if (this.IsVowel(word[i]))
				{
					if (!isPreviousCharacterVowel)
					{
						if (i == wordLength - 1)
							syllables +=1;
						else
						{
							// A vowel directly followed by an apostrophe starts no syllable, so
							// "they'd" counts only its "e" group.
							if (word[i + 1] != '\'') 
								syllables +=1;
						}
					}
					isPreviousCharacterVowel = true;
				}
				else
					isPreviousCharacterVowel = false;
			}
			// remove es, it's _usually silent_
			if (word.EndsWith("E") && !word.EndsWith("LE") && !this.IsVowel(word[wordLength - 2]))
				syllables -=1;
			// remove silent endings
			if (word.EndsWith("ES") || word.EndsWith("ED"))
			{
				// A final E that follows a consonant is treated as silent, except in "-LE". For
				// example, "make" goes from 2 to 1, while "table" stays at 2.
				if (!this.IsVowel(word[wordLength - 3]))
					syllables -=1;
			}
			// The silent-ending adjustments can bring the count down to zero or below for some
			// words, for example "shes".
			return syllables;
		}

		/// <summary>
		/// Determines whether a char is a vowel.
		/// </summary>
		/// <param name="ch">The char.</param>
		private bool IsVowel(char ch)
		{
			// Y counts as a vowel here, in line with the vowel regex used in CalculateStatistics.
			string x = ch.ToString().ToLower(); 
			if (x == "a" || x == "e" || x == "i" || x == "o" || x == "u" || x == "y")
				return true;
			return false;
		}

		/// <summary>
		/// Adds statistics as items to a specified <see cref="ListView" />.
		/// </summary>
		/// <param name="listView">The <see cref="ListView" />.</param>
		public virtual void AddStatisticsToListView(ListView listView)
		{
			// Formats averages with group separators and two decimals. For example, 12.3456
			// becomes "12.35".
			string doubleFormat = "###,###,##0.00";

			// Add rows
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Lines"), 
				this.Lines.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_NonWhitespaceLines"), 
				this.NonWhitespaceLines.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Sentences"), 
				this.Sentences.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Words"), 
				this.Words.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Syllables"), 
				this.Syllables.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Characters"), 
				this.Characters.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_NonWhitespaceCharacters"), 
				this.NonWhitespaceCharacters.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Letters"), 
				this.Letters.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Consonants"), 
				this.Consonants.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_Vowels"), 
				this.Vowels.ToString()
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_AverageWordsPerSentence"), 
				this.AverageWordsPerSentence.ToString(doubleFormat)
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_AverageSyllablesPerWord"), 
				this.AverageSyllablesPerWord.ToString(doubleFormat)
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_AverageLettersPerWord"), 
				this.AverageLettersPerWord.ToString(doubleFormat)
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_FleschReadingEaseScore"), 
				this.FleschReadingEaseScore.ToString(doubleFormat)
			}));
			listView.Items.Add(new ListViewItem(new string[]
			{
				QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Statistic_FleschKincaidGradeLevel"), 
				this.FleschKincaidGradeLevel.ToString(doubleFormat)
			}));
		}

		/// <summary>
		/// Gets the average number of letters per word.
		/// </summary>
		public float AverageLettersPerWord
		{
			get
			{
				// Dividing by 1 when there are no words makes an empty text report an average of 0
				// instead of NaN.
				return (float)this.letters / (float)(this.words == 0 ? 1 : this.words);
			}
		}

		/// <summary>
		/// Gets the average number of syllables per word.
		/// </summary>
		public float AverageSyllablesPerWord
		{
			get
			{
				return (float)this.syllables / (float)(this.words == 0 ? 1 : this.words);
			}
		}

		/// <summary>
		/// Gets the average number of words per sentence.
		/// </summary>
		public float AverageWordsPerSentence
		{
			get
			{
				return (float)this.words / (float)(this.sentences == 0 ? 1 : this.sentences);
			}
		}

		/// <summary>
		/// Calculates text statistics for a document.
		/// </summary>
		/// <param name="document">The <see cref="Document" />.</param>
		/// <param name="textRange">A <see cref="TextRange" /> specifying the offset of the text to get statistics for.</param>
		/// <remarks>
		/// This method uses the <see cref="Document.GetSubstring(TextRange,QuaneniaSoftware.SyntaxEditor.LineTerminator)" />
		/// method, which normalizes line terminators to the line termiantor specified for the
		/// document when the text is retrieved.  This ensures that text statistics are accurate
		/// even for documents with mixed line termiantors.
		/// </remarks>
		public virtual void CalculateStatistics(Document document, TextRange textRange)
		{
			// Line terminators are normalized to CR+LF, so each line break adds two characters and
			// two whitespace characters to the counts.
			CalculateStatistics(document.GetSubstring(textRange, LineTerminator.CarriageReturnNewline));
		}

		/// <summary>
		/// Calculates text statistics for a specified text.
		/// </summary>
		/// <param name="text">The text to calculate statistics for.</param>
		public virtual void CalculateStatistics(string text)
		{
			// Calculate the simple statistics
			characters = text.Length;
			// Each match is a single character, so Count is a character count. IgnoreCase has no
			// effect on these character classes.
			whitespaceCharacters = Regex.Matches(text, @"\s", RegexOptions.IgnoreCase).Count;
			letters = Regex.Matches(text, @"[A-Za-z]", RegexOptions.IgnoreCase).Count;
			// Lines are counted as newline characters plus one. An empty string therefore has 1
			// line.
			lines = Regex.Matches(text, @"[\n]", RegexOptions.IgnoreCase).Count + 1;
			// In Multiline mode, ^ and $ match at "\n" but not before "\r". With CR+LF text the
			// "\r" is whitespace, so blank lines still match.
			whitespaceLines = Regex.Matches(text, @"^(\s)*?$", RegexOptions.Multiline).Count;
			// Colons and semicolons also end a sentence here. For example, "a: b; c." counts as 3.
			sentences = Regex.Matches(text, @"[\.!\?:;]", RegexOptions.IgnoreCase).Count;
			vowels = Regex.Matches(text, @"[AEIOUYaeiouy]", RegexOptions.IgnoreCase).Count;

			// Determine the words
			MatchCollection matchCollection = Regex.Matches(text, @"[\w']+", RegexOptions.IgnoreCase);
			// Words are runs of letters, digits, underscores and apostrophes. For example, "don't"
			// is one word and "x_1" is one word.
			this.words = matchCollection.Count;

			// Determine the syllables
			this.syllables = 0;
			foreach (Match match in matchCollection)
				this.syllables += CountSyllables(match.Value);
		}

		/// <summary>
		/// Gets the number of characters.
		/// </summary>
		public int Characters
		{
			get
			{
				return this.characters;
			}
		}

		/// <summary>
		/// Gets the number of consonants.
		/// </summary>
		public int Consonants
		{
			get
			{
				return this.letters - this.vowels;
			}
		}

		/// <summary>
		/// Gets the Flesch-Kincaid grade level.
		/// </summary>
		public float FleschKincaidGradeLevel
		{
			get
			{
				// For example, 10 words per sentence and 1.5 syllables per word give 0.39*10 +
				// 11.8*1.5 - 15.59 = 6.01. Results below 0 are clamped to 0.
				return Math.Max(0, (float)(0.39f * this.AverageWordsPerSentence + 11.8f * this.AverageSyllablesPerWord - 15.59f));
			}
		}

		/// <summary>
		/// Gets the Flesch reading ease score.
		/// </summary>
		public float FleschReadingEaseScore
		{
			get
			{
				// Ensure the value is between 0 and 100, inclusive
				return Math.Max(0, Math.Min(100, (float)(206.835f - 1.015f * this.AverageWordsPerSentence - 84.6f * this.AverageSyllablesPerWord)));
			}
		}

		/// <summary>
		/// Returns the TextRange around the offset containing the line 
		/// </summary>
		protected TextRange GetLineTextRange(string text, int offset)
		{
			// Get the line start and end points
			int lineStartOffset = offset;
			int lineEndOffset = offset;
			int i;

			// Cycle backwards and forwards to find newlines
			for (i = lineStartOffset; i > 0; i--)
			{
				// Scans backwards to just after the previous "\n". Neither end of the returned
				// range includes the newline itself.
				if (text[i - 1] == '\n')
				{
					break;
				}
			}
			lineStartOffset = i;

			for (i = lineEndOffset; i < text.Length; i++)
			{
				if (text[i] == '\n')
				{
					break;
				}
			}
			lineEndOffset = i;

			return new TextRange(lineStartOffset, lineEndOffset);
		}

		/// <summary>
		/// Gets the number of letters.
		/// </summary>
		public int Letters
		{
			get
			{
				return this.letters;
			}
		}

		/// <summary>
		/// Gets the number of lines.
		/// </summary>
		public int Lines
		{
			get
			{
				return this.lines;
			}
		}

		/// <summary>
		/// Gets the number of non-whitespace characters.
		/// </summary>
		public int NonWhitespaceCharacters
		{
			get
			{
				return this.characters - this.whitespaceCharacters;
			}
		}

		/// <summary>
		/// Gets the number of non-whitespace lines.
		/// </summary>
		public int NonWhitespaceLines
		{
			get
			{
				return this.lines - this.whitespaceLines;
			}
		}

		/// <summary>
		/// Gets the number of sentences.
		/// </summary>
		public int Sentences
		{
			get
			{
				return this.sentences;
			}
		}

		/// <summary>
		/// Shows a user interface with the text statistics.
		/// </summary>
		/// <param name="owner">Any object that implements <see cref="IWin32Window" /> that represents the top-level window that will own the window.</param>
		public void Show(IWin32Window owner)
		{
			this.Show(owner, QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_Text"));
		}

		/// <summary>
		/// Shows a user interface with the text statistics.
		/// </summary>
		/// <param name="owner">Any object that implements <see cref="IWin32Window" /> that represents the top-level window that will own the window.</param>
		/// <param name="title">The title of the dialog.</param>
		public void Show(IWin32Window owner, string title)
		{
			Form dialog;
			ListView listView;
			Button button;

			// Create the dialog
			dialog = new Form();
			dialog.MaximizeBox = false;
			dialog.MinimizeBox = false;
			dialog.StartPosition = FormStartPosition.CenterParent;
			dialog.Text = title;
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;

			// Create the list view
			listView = new ListView();
			listView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			listView.FullRowSelect = true;
			listView.Parent = dialog;
			listView.View = View.Details;
			listView.Columns.Add(new ColumnHeader());
			listView.Columns.Add(new ColumnHeader());
			listView.Columns[0].Text = QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_NameColumn_Text");
			listView.Columns[0].Width = 185;
			listView.Columns[1].Text = QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("TextStatisticsForm_ValueColumn_Text");
			listView.Columns[1].TextAlign = HorizontalAlignment.Right;
			listView.Columns[1].Width = 70;
			listView.Items.Clear();

			// Add the statistics to the list view
			this.AddStatisticsToListView(listView);

			// Set the location of the list view
			listView.Bounds = new System.Drawing.Rectangle(7, 7, 280, listView.Items.Count * (listView.Font.Height + 2) + listView.Font.Height + 14);

			// Create a close button
			button = new Button();
			button.DialogResult = DialogResult.OK;
			button.FlatStyle = FlatStyle.System;
			button.Parent = dialog;
			button.Text = QuaneniaSoftware.Products.SyntaxEditor.SR.GetString("General_CloseButton_Text");

			// Set the dialog's accept (enter) button, cancel (escape) button, and size
			dialog.AcceptButton = button;
			dialog.CancelButton = button;
			// The window height covers the caption, the list, the button and 27 pixels of margin.
			// The width adds 20 to the list width.
			dialog.Size = new System.Drawing.Size(listView.Width + 20, SystemInformation.CaptionHeight + listView.Height + button.Height + 27);

			// Set the location of the button
			button.Location = new System.Drawing.Point(dialog.ClientRectangle.Left + (dialog.ClientRectangle.Width - button.Width) / 2, listView.Bounds.Bottom + 7);

			// Show the dialog
			dialog.ShowDialog(owner);
			dialog.Dispose();
		}

		/// <summary>
		/// Gets the number of syllables.
		/// </summary>
		public int Syllables
		{
			get
			{
				return this.syllables;
			}
		}

		/// <summary>
		/// Gets the number of vowels.
		/// </summary>
		public int Vowels
		{
			get
			{
				return this.vowels;
			}
		}

		/// <summary>
		/// Gets the number of whitespace characters.
		/// </summary>
		public int WhitespaceCharacters
		{
			get
			{
				return this.whitespaceCharacters;
			}
		}

		/// <summary>
		/// Gets the number of whitespace lines.
		/// </summary>
		public int WhitespaceLines
		{
			get
			{
				return this.whitespaceLines;
			}
		}

		/// <summary>
		/// Gets the number of words.
		/// </summary>
		public int Words
		{
			get
			{
				return this.words;
			}
		}

		
	}
}
