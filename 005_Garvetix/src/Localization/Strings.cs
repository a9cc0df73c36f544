/*
 * Looks up localized text by key in object-text files named after a language id, at most one per
 * registered folder, with English kept loaded as the fallback. AfterModsApplied picks the language
 * from Settings or the UI culture, then calls Reload. Reload reads English again from every folder
 * and forces LoadLanguage to reload the current id. LoadLanguage clears the text cache; KeyString
 * instances stay cached per key. In developer mode each loaded language file is watched, and a
 * change triggers Reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Halfling;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectText;

#nullable enable
namespace Garvetix.Localization;

static class Strings {
	/// <summary>
	/// Paths are gathered in list order but searched in reverse, so a folder added later overrides
	/// earlier ones for the same key.
	/// </summary>
	static readonly List<AbsolutePath> s_stringFolders =
		new List<AbsolutePath>(1) { Paths.StringsFolder };
	
	/// <summary>
	/// The loaded English language strings. Used as a fallback when a non-English language doesn't
	/// have a certain string.
	/// </summary>
	static List<OTFile> s_defaultStrings;
	
	/// <summary>Gets the currently loaded strings. Defaults to English.</summary>
	static List<OTFile> s_loadedStrings;
	
	static readonly List<FileSystemWatcher> s_loadedStringsWatchers = new List<FileSystemWatcher>();
	
	static string? s_curLang;
	static ReadOnlyCollection<LanguageInfo>? s_availableLanguages;

	
	/// <summary>
	/// Serves as a map for strings that have already been looked up once. This map will be cleared
	/// when loading a different language, allowing us to still support hot-reloading of languages
	/// in the dev mode.
	/// </summary>
	static readonly ConcurrentDictionary<string, string> s_cachedStrings = new ConcurrentDictionary<string, string>();
	
	/// <summary>
	/// One KeyString per key and never cleared, so repeated calls return the same instance.
	/// </summary>
	static readonly ConcurrentDictionary<string, KeyString> s_cachedStringKeys = new ConcurrentDictionary<string, KeyString>();
	
	
	public static event EventHandler<EventArgs>? LanguageLoaded;
	
	/// <summary>
	/// First throws when the current id is not among the available languages, as before any
	/// language is set or for a debug-only language loaded by id.
	/// </summary>
	public static LanguageInfo CurrentLanguage =>
		GetAvailableLanguages().First(lang => lang.ID.Equals(s_curLang, StringComparison.InvariantCultureIgnoreCase));
	
	/// <summary>
	/// False before any language is loaded and when the loaded language has no files.
	/// </summary>
	public static bool IsLoaded => s_loadedStrings?.Count > 0;
	
	
	/// <summary>
	/// Only folders registered at type initialization are read here; Reload reads English again
	/// from every folder added since.
	/// </summary>
	static Strings() {
		List<string> paths = GetPathsForID("en");
		s_defaultStrings = new List<OTFile>(paths.Count);
		foreach (string path in paths) {
			s_defaultStrings.Add(new OTFile(path));
		}
	}

	/// <summary>
	/// The UI culture is used when no language is saved or the saved one has no file.
	/// </summary>
	public static void AfterModsApplied() {
		if(string.IsNullOrEmpty(Settings.Language) ||
		   !SupportsLanguageID(Settings.Language))
			s_curLang = GetCurrentLanguage();
		else
			s_curLang = Settings.Language;

		Strings.Reload();
	}

	public static KeyString KeyString(string key) {
		if (key == null)
			throw new ArgumentNullException(nameof(key));
		
		return s_cachedStringKeys.GetOrAdd(key, s => new KeyString(s));
	}
	

	public static string GetText(string key) {
		if (key == null)
			throw new ArgumentNullException(nameof(key));
		
		// Loaded strings are searched before English, and before any load both searches use
		// English. The found node is cast to a field node, so a key whose node is not a field node
		// throws InvalidCastException.
		if (!s_cachedStrings.TryGetValue(key, out string? value)) {
			if (!TryFindString(s_loadedStrings ?? s_defaultStrings, key, out IOTNode? node) &&
				!TryFindString(s_defaultStrings, key, out node))
				throw new KeyNotFoundException("String matching key '" + key + "' was not found.");

			value = ((OTFieldNode)node).Value;
			s_cachedStrings.TryAdd(key, value);
		}
		
		return value;
	}

    public static bool TryGetText(string key, out string? text) {
	    if (key == null)
		    throw new ArgumentNullException(nameof(key));
	    
	    // Misses are not cached, so a missing key is searched again on each call.
	    if (!s_cachedStrings.TryGetValue(key, out text)) {
		    if (!TryFindString(s_loadedStrings ?? s_defaultStrings, key, out IOTNode? node) &&
		        !TryFindString(s_defaultStrings, key, out node)) {
			    text = null;
			    return false;
		    }

		    text = ((OTFieldNode)node).Value;
		    s_cachedStrings.TryAdd(key, text);
	    }
		    
	    return true;
    }

    public static string FormatText(string key, params object[] args) =>
		string.Format(GetText(key), args);

	/// <summary>
	/// The text of <paramref name="key"/> with each <c>{name}</c> or <c>{name:format}</c> replaced
	/// by the argument of that name (formatted as string.Format would); <c>{{</c> and <c>}}</c>
	/// stand for braces. A name without an argument is left as it is.
	/// </summary>
	public static string NamedFormatText(string key, IDictionary<string, object?> args) {
		if (args == null)
			throw new ArgumentNullException(nameof(args));

		string text = GetText(key);
		var sb = new StringBuilder(text.Length);
		for (int i = 0; i < text.Length; i++) {
			char c = text[i];
			// Example: "{n:D3} of {total} {{x}}" with only n = 7 gives "007 of {total} {x}". The
			// doubled braces collapse, n is formatted with D3, and total keeps its braces.
			if ((c == '{' || c == '}') && i + 1 < text.Length && text[i + 1] == c) {
				sb.Append(c);
				i++;
				continue;
			}
			// Only an opening brace starts a field. A lone closing brace is copied as it is, and
			// so is an opening brace with no closing one after it.
			int end = c == '{' ? text.IndexOf('}', i + 1) : -1;
			if (end < 0) {
				sb.Append(c);
				continue;
			}
			string field = text.Substring(i + 1, end - i - 1);
			int colon = field.IndexOf(':');
			string name = colon < 0 ? field : field.Substring(0, colon);
			if (args.TryGetValue(name, out object? value)) {
				string? format = colon < 0 ? null : field.Substring(colon + 1);
				// A null provider means the current culture applies; a null argument adds nothing.
				sb.Append(value is IFormattable formattable ? formattable.ToString(format, null) : value?.ToString());
			}
			else {
				sb.Append(text, i, end - i + 1);
			}
			i = end;
		}
		return sb.ToString();
	}
	
	public static FormattedKeyString KeyStringFmt(string key, params object[] args) =>
		new FormattedKeyString(key, args);

	/// <summary>
	/// The text of <paramref name="key"/> with its named arguments (see <see cref="NamedFormatText"/>),
	/// kept translated.
	/// </summary>
	public static NameFormattedKeyString KeyStringNamedFmt(string key, IDictionary<string, object> args) =>
		new NameFormattedKeyString(key, args);

	
	public static void LoadLanguage(LanguageInfo lang) {
		if (lang == null)
			throw new ArgumentNullException(nameof(lang));
		LoadLanguage(lang.ID);
	}
	
	public static void LoadLanguage(string id) {
		if (id == null)
			throw new ArgumentNullException(nameof(id));

		// Loading the current id again does nothing; Reload clears s_curLang to get past this
		// check.
		if (id != s_curLang) {
			if (GameApp.IsDeveloperMode) {
				foreach (FileSystemWatcher watcher in s_loadedStringsWatchers) {
					watcher.Dispose();
				}
				s_loadedStringsWatchers.Clear();
			}
			
			// English shares the default file list instead of reading its files a second time.
			if (id == "en")
				s_loadedStrings = s_defaultStrings;
			else {
				List<string> paths = GetPathsForID(id);
				s_loadedStrings = new List<OTFile>(paths.Count);
				foreach (string path in paths) {
					s_loadedStrings.Add(new OTFile(path));
				}
			}

			if (GameApp.IsDeveloperMode) {
				foreach (OTFile ot in s_loadedStrings) {
					var watcher = new FileSystemWatcher(ot.FilePath.Directory, ot.FilePath.Filename);
					// Runs on the watcher's thread: it waits half a second, then retries Reload
					// every half second until one succeeds, so a file still being written is read
					// again later.
					watcher.Changed += (s, e) => {
						Thread.Sleep(500);
						bool reloaded = false;
						while (!reloaded) {
							try {
								Reload();
								reloaded = true;
							}
							catch {
								Thread.Sleep(500);
							}
						}
					};
					watcher.EnableRaisingEvents = true;
					s_loadedStringsWatchers.Add(watcher);
				}
			}
			
			// The cache is cleared only after the new files are in place, so lookups stop
			// returning the previous language's text. The id is saved to Settings before
			// LanguageLoaded fires.
			s_cachedStrings.Clear();
			s_curLang = id;
			Settings.Language = id;
			LanguageLoaded?.Invoke(null, EventArgs.Empty);
			Logger.Log("Loaded language '" + id + "'.");
		}
	}

	public static void AddStringsFolder(AbsolutePath folder) {
		if (folder == null)
			throw new ArgumentNullException(nameof(folder));

		s_stringFolders.Add(folder);
	}
	

	public static ReadOnlyCollection<LanguageInfo> GetAvailableLanguages() {
		if (s_availableLanguages == null) {
			var available = new List<LanguageInfo>();
			
			foreach (AbsolutePath stringsFolder in s_stringFolders) {
				foreach (string file in Directory.GetFiles(stringsFolder, "*.txt")) {
					string id;
					
					// We start by reading just the __Name and __DebugOnly properties, absolutely
					// *as fast as possible*.
					var sb = new StringBuilder();
					using (var sr = new StreamReader(File.OpenRead(file))) {
						string line1 = sr.ReadLine() ?? "";
						string line2 = sr.ReadLine() ?? "";

						// Only the first two lines are read, and a file whose lines do not start
						// with __Name and then __DebugOnly is skipped.
						if (!line1.StartsWith("__Name", StringComparison.Ordinal) || !line2.StartsWith("__DebugOnly", StringComparison.Ordinal))
							continue;
						
						sb.AppendLine(line1);
						sb.AppendLine(line2);
					}

					var ot = new OTFile(new StringReader(sb.ToString()));

					bool isDebugOnly = App.ObjectTextSerializer.ReadOptionalFromPath(ot, "__DebugOnly", false);
					if (!isDebugOnly) {
						// Sometimes the same language might exist in multiple spots, e.g. an
						// official language and also a mod that adds the language, so we remove
						// duplicates here.
						id = Path.GetFileNameWithoutExtension(file);
						// The first folder to supply an id wins, and English is moved to the front
						// of the list.
						if (available.All(li => li.ID != id) && ot.Contains("__Name")) {
							string name = App.ObjectTextSerializer.ReadFromPath<string>(ot, "__Name");
							if (id == "en")
								available.Insert(0, new LanguageInfo(id, name));
							else
								available.Add(new LanguageInfo(id, name));
						}
					}
				}
			}
			
			// Cached for good, so folders added afterward are not listed.
			s_availableLanguages = available.AsReadOnly();
		}

		return s_availableLanguages;
	}

	public static void Reload() {
		List<string> paths = GetPathsForID("en");
		s_defaultStrings = new List<OTFile>(paths.Count);
		foreach (string path in paths) {
			s_defaultStrings.Add(new OTFile(path));
		}

		// Clearing s_curLang forces LoadLanguage to reload the same id; on failure the id is
		// restored and the error rethrown. Before any language is set, lang is null and
		// LoadLanguage throws.
		string lang = s_curLang!;
		s_curLang = null;
		try {
			LoadLanguage(lang);
		}
		catch {
			s_curLang = lang;
			throw;
		}
	}
	
	public static void MaybeShowTranslationMessage() {
		// Shown once per language, because the preference keyed by the id turns false after the
		// dialog. The text is looked up in the loaded files only, without the English fallback.
		string prefKey = "ShowTranslationMessage." + s_curLang;
		if (App.Preferences.Get(prefKey, true) && s_curLang != "en" &&
		    TryFindString(s_loadedStrings!, "Misc/TranslationMsg", out IOTNode? node)) {
			OneButtonDialog.Show(((OTFieldNode)node).Value);
			App.Preferences.Set(prefKey, false);
		}
	}


	static string GetCurrentLanguage() {
		// Example: pt-BR tries pt-BR.txt, then pt.txt, then falls back to en; an empty culture
		// name skips the loop.
		string id = System.Globalization.CultureInfo.CurrentUICulture.Name;
		while (id.Length > 0) {
			if (SupportsLanguageID(id))
				return id;

			int i = id.LastIndexOf('-');
			if (i <= 0)
				break;
			// A hyphen at index zero stops the loop, since trimming there would leave nothing.
			id = id[..i];
		}
		return "en";
	}
	
	static bool SupportsLanguageID(string id) => GetPathsForID(id).Count > 0;

	/// <summary>
	/// One path per folder holding &lt;id&gt;.txt, in folder order; an id with no file gives an
	/// empty list, which SupportsLanguageID reads as unsupported.
	/// </summary>
	static List<string> GetPathsForID(string id) {
		var paths = new List<string>();
		foreach (AbsolutePath folder in s_stringFolders) {
			string path = folder / (id + ".txt");
			if(File.Exists(path))
				paths.Add(path);
		}
		return paths;
	}
	
	static bool TryFindString(List<OTFile> files, string key, out IOTNode? node) {
		for (int i = files.Count - 1; i >= 0; --i) {
			if (files[i].TryFindAtPath(key, out node))
				return true;
		}
		node = null;
		return false;
	}
}
