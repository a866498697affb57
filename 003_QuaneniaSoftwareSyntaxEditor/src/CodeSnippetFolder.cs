namespace QuaneniaSoftware.SyntaxEditor
{
	using System;
	using System.IO;


	/// <summary>
	/// Represents a folder containing files that generate code snippets as well as references to child folders.
	/// </summary>
	public class CodeSnippetFolder
	{

		private string description;
		private int imageIndex;
		private string name;
		private string path;
		private string searchPattern;
		private object tag;
		/// <summary>
		/// These collections are created once and only cleared and refilled, so references handed
		/// out by the getters stay valid across Refresh.
		/// </summary>
		private CodeSnippetFolderCollection childFolders = new CodeSnippetFolderCollection();
		private CodeSnippetCollection codeSnippets = new CodeSnippetCollection();
		private int nestingDepth = 0;
		/// <summary>
		/// Depth 0 is the root, so folders at depths 0 through 5 are built. Subfolders of a depth-5
		/// folder are skipped silently and not listed.
		/// </summary>
		private const int MaximumNestingDepth = 5;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		public CodeSnippetFolder(string name) : this(name, null, "*.snippet", true)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		/// <param name="path">The path of the folder on the file system.</param>
		public CodeSnippetFolder(string name, string path) : this(name, path, "*.snippet", true)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		/// <param name="path">The path of the folder on the file system.</param>
		/// <param name="headerOnly">A value indicating whether only the snippet headers will be loaded (faster).</param>
		public CodeSnippetFolder(string name, string path, bool headerOnly) : this(name, path, "*.snippet", headerOnly)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		/// <param name="path">The path of the folder on the file system.</param>
		/// <param name="searchPattern">A search pattern (e.g. "*.snippet" or "*.snip") that identifies files that should be loaded as code snippets.</param>
		public CodeSnippetFolder(string name, string path, string searchPattern) : this(name, path, searchPattern, true)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetFolder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		/// <param name="path">The path of the folder on the file system.</param>
		/// <param name="searchPattern">A search pattern (e.g. "*.snippet" or "*.snip") that identifies files that should be loaded as code snippets.</param>
		/// <param name="headerOnly">A value indicating whether only the snippet headers will be loaded (faster).</param>
		public CodeSnippetFolder(string name, string path, string searchPattern, bool headerOnly) : this(name, path, searchPattern, headerOnly, 0)
		{
		}

		/// <summary>
		/// The constructor scans the disk immediately, so building a root folder loads the whole
		/// tree up to the depth limit.
		/// </summary>
		private CodeSnippetFolder(string name, string path, string searchPattern, bool headerOnly, int nestingDepth)
		{
			this.name = name;
			this.path = path;
			this.searchPattern = searchPattern;
			this.nestingDepth = nestingDepth;

			this.Refresh(headerOnly);
		}

		/// <summary>
		/// Gets a collection of child folders contained within this folder.
		/// </summary>
		public CodeSnippetFolderCollection ChildFolders
		{
			get
			{
				return this.childFolders;
			}
		}
		
		/// <summary>
		/// Gets a collection of code snippets files contained within this folder.
		/// </summary>
		public CodeSnippetCollection CodeSnippets
		{
			get
			{
				return this.codeSnippets;
			}
		}
		
		/// <summary>
		/// Gets or sets the description of the folder.
		/// </summary>
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		/// <summary>
		/// Retrieves the first occurrence of a <see cref="CodeSnippet"/> with the specified code ready shortcut.
		/// </summary>
		/// <param name="shortcut">The shortcut to locate.</param>
		/// <param name="caseSensitive">A value indicating whether the shortcut comparison is case-sensitive.</param>
		/// <returns>If found, the <see cref="CodeSnippet"/>; otherwise, <c>null</c>.</returns>
		public CodeSnippet FindCodeSnippetWithShortcut(string shortcut, bool caseSensitive)
		{
			// First, look through all immediate code snippets for a match
			if (caseSensitive)
			{
				// This is exact, ordinal matching. Snippets in this folder win over those in any
				// child, and children are searched in list order, depth first.
				foreach (CodeSnippet codeSnippet in this.codeSnippets)
					if (codeSnippet.Shortcut == shortcut)
						return codeSnippet;
			}
			else
			{
				foreach (CodeSnippet codeSnippet in this.codeSnippets)
					if (String.Compare(codeSnippet.Shortcut, shortcut, !caseSensitive) == 0)
						return codeSnippet;
			}

			// Next, recursively look through all child folders
			foreach (CodeSnippetFolder codeSnippetFolder in this.childFolders)
			{
				CodeSnippet codeSnippet = codeSnippetFolder.FindCodeSnippetWithShortcut(shortcut, caseSensitive);
				if (codeSnippet != null)
					return codeSnippet;
			}
			
			// Failed
			return null;
		}

		/// <summary>
		/// Indicates whether any code snippets within this folder or a child match the specfied type.
		/// </summary>
		/// <param name="type">The type filter to look for.</param>
		/// <param name="recurse">A value indicating whether child folders should be recursed.</param>
		/// <returns><c>true</c> if a match is found; otherwise, <c>false</c>.</returns>
		public bool HasCodeSnippetsOfType(CodeSnippetTypes type, bool recurse)
		{
			// First, look through all immediate code snippets for a match
			foreach (CodeSnippet codeSnippet in this.codeSnippets)
				if ((codeSnippet.SnippetTypes & type) != 0)
					return true;
				
			// Optionally, recurse child folders
			if ((recurse) && (this.childFolders.Count > 0))
			{
				// The Count check only skips an empty loop. Any bit shared between the flags
				// counts as a match.
				foreach (CodeSnippetFolder childFolder in this.childFolders)
					if (childFolder.HasCodeSnippetsOfType(type, recurse))
						return true;
			}
			
			// Failed
			return false;
		}

		/// <summary>
		/// Gets or sets the index of the image within the tree view image list that should be displayed when the object is shown in a tree view.
		/// </summary>
		/// <value>The index of the image within the tree view image list.</value>
		public int ImageIndex
		{
			get
			{
				return this.imageIndex;
			}
			set
			{
				this.imageIndex = value;
			}
		}
		
		/// <summary>
		/// Gets or sets the name of the folder.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		
		/// <summary>
		/// Merges the specified code snippet folder into this folder.
		/// </summary>
		/// <param name="folder">The folder to merge.</param>
		/// <param name="insertDuplicates">if set to <c>true</c> duplicates are inserted.</param>
		public void Merge(CodeSnippetFolder folder, bool insertDuplicates)
		{
			// Merge child folders
			foreach (CodeSnippetFolder mergeChildFolder in folder.ChildFolders)
			{
				// Folder names match ignoring case, using the current culture's lower-casing. A
				// null Name in either folder throws here.
				bool merged = false;
				
				// Look for matching child folder
				for (int i = 0; i < this.childFolders.Count; i++)
				{
					CodeSnippetFolder folderChild = this.childFolders[i];
					if (mergeChildFolder.Name.ToLower() == folderChild.Name.ToLower())
					{
						merged = true;
						
						// Merge folders
						folderChild.Merge(mergeChildFolder, insertDuplicates);
						break;
					}
				}
				
				// If the child folder we are merging with didn't exist, add it
				if (!merged)
					this.childFolders.Add(mergeChildFolder);
			}
			
			// Merge code snippets
			foreach (CodeSnippet mergeCodeSnippet in folder.CodeSnippets)
			{
				bool merged = false;

				// Look for matching code snippet
				for (int i = 0; i < this.codeSnippets.Count; i++)
				{
					CodeSnippet codeSnippet = this.codeSnippets[i];
					// Snippets are matched by Title ignoring case; a null Title throws.
					if (mergeCodeSnippet.Title.ToLower() == codeSnippet.Title.ToLower())
					{
						merged = true;
						break;
					}
				}

				// If the code snippet we are merging with didn't exist, add it
				if ((!merged) || (insertDuplicates))
					this.codeSnippets.Add(mergeCodeSnippet);
			}
		}
		
		/// <summary>
		/// Gets or sets the path of the folder on the file system.
		/// </summary>
		public string Path
		{
			get
			{
				return this.path;
			}
			set
			{
				this.path = value;
			}
		}
		
		/// <summary>
		/// Reloads the code snippets contained in this folder (and child folders if loaded successfully).
		/// </summary>
		public void Refresh()
		{
			this.Refresh(true);
		}
		
		/// <summary>
		/// Reloads the code snippets contained in this folder (and child folders if loaded successfully).
		/// </summary>
		/// <param name="headerOnly">A value indicating whether only the folder structures and code snippet headers will be created/loaded.</param>
		public void Refresh(bool headerOnly)
		{
			// Clearing first means a missing or null path leaves the folder empty rather than
			// stale.
			this.childFolders.Clear();
			this.codeSnippets.Clear();
			
			if ((this.path != null) && (Directory.Exists(this.path)))
			{
				// Load code snippets
				foreach (string snippetFile in Directory.GetFiles(this.path, this.searchPattern))
				{
					// A file that fails to load is skipped silently, so one bad file doesn't stop
					// the rest from loading.
					try
					{
						// Load and add snippet
						this.codeSnippets.AddRange(CodeSnippet.LoadFromXml(snippetFile, headerOnly));
					}
					catch
					{
						// Continue on any exception
					}
				}

				// Load folders
				foreach (string directory in Directory.GetDirectories(this.path))
				{
					// Only the directory listing is guarded here. An exception from GetFiles or
					// GetDirectories, such as access denied, still propagates.
					if (this.nestingDepth < CodeSnippetFolder.MaximumNestingDepth)
					{
						// Load and add folder
						CodeSnippetFolder codeSnippetFolder = new CodeSnippetFolder(System.IO.Path.GetFileName(directory), directory, this.searchPattern, headerOnly, this.nestingDepth + 1);
						this.childFolders.Add(codeSnippetFolder);
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the search pattern that identifies code snippet files.
		/// </summary>
		/// <example>"*.snippet*"</example>
		public string SearchPattern
		{
			get
			{
				return this.searchPattern;
			}
			set
			{
				this.searchPattern = value;
			}
		}
		
		/// <summary>
		/// Gets or sets an object associated with this <see cref="CodeSnippetFolder"/>.
		/// </summary>
		/// <value>An object associated with this <see cref="CodeSnippetFolder"/>.  The default is a null reference (<c>Nothing</c> in Visual Basic).</value>
		/// <remarks>An object that you specify to act with the <see cref="CodeSnippetFolder"/> as tag data.</remarks>
		public object Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}

	}
}
