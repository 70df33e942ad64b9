/*
 * Parses and builds slash-separated node paths of the form "volume:/a/b", and filters names
 * against simple wildcard masks. Validation of whole paths goes through a pair of active regexes,
 * which IsStrictMode swaps under a lock. The same flag also picks the separator set that
 * ValidateNodeName rejects and decides whether NormalizeIfStrict rewrites backslashes. The
 * extraction helpers (GetParentPath, GetFileName, GetVolumeName) return InvalidPathMarker instead
 * of throwing when nothing usable is found. The public Where* filters check their arguments
 * eagerly and then hand off to private deferred iterators, which turn the mask into an anchored
 * regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal static class NodePath2
{
	public const string CurrentDirectory = ".";
	public const string ParentDirectory = "..";
	public const string VolumeSeparator = ":";
	/// <summary>
	/// Sentinel returned by GetParentPath, GetFileName and GetVolumeName when no usable part can be
	/// extracted, so callers must compare results against it rather than wait for an exception.
	/// </summary>
	public const string InvalidPathMarker = "*______EOF______*";
	public const string Wildcard = "*";
	/// <summary>
	/// Characters rejected in node names when strict mode is off: slash, colon and backslash.
	/// </summary>
	public static readonly char[] WindowsSeparators;
	/// <summary>
	/// Characters rejected in node names when strict mode is on; backslash is left out, so it
	/// becomes a legal name character.
	/// </summary>
	public static readonly char[] PathSeparators;

	/// <summary>
	/// A volume name of one or more characters that are not slash, backslash, colon, newline, '*'
	/// or '?', then colon-slash, then characters of the same class, each optionally followed by one
	/// slash. Because of that last rule "vol:/a/b/" matches but "vol:/a//b" does not.
	/// </summary>
	public const string AbsolutePathPattern = "^[^\\/\\\\:\\n\\r\\*\\?]+:\\/(?:[^\\/\\\\:\\n\\r\\*\\?]\\/?)*$";
	/// <summary>
	/// Differs from the default only after the root, where backslash is no longer excluded;
	/// "vol:/a\b" matches, but a backslash in the volume name still fails.
	/// </summary>
	public const string StrictAbsolutePathPattern = "^[^\\/\\\\:\\n\\r\\*\\?]+:\\/(?:[^\\/:\\n\\r\\*\\?]\\/?)*$";
	/// <summary>
	/// An optional single leading slash followed by the same name rules with no volume prefix, so
	/// "/a/b/" matches and "vol:/a" fails on the colon.
	/// </summary>
	public const string RelativePathPattern = "^\\/?(?:[^\\/\\\\:\\n\\r\\*\\?]\\/?)*$";
	public const string StrictRelativePathPattern = "^\\/?(?:[^\\/:\\n\\r\\*\\?]\\/?)*$";
	private const string PathMaskBeginRestriction = "^";
	private const string PathMaskEndRestriction = "$";
	/// <summary>
	/// Colon followed by slash: the text that ends a volume name and starts the path inside it.
	/// </summary>
	public static readonly string VolumeRootSuffix;
	/// <summary>
	/// Escaped forms of '?' and '*' as Regex.Escape writes them; MaskToRegEx searches for these
	/// after escaping a whole mask.
	/// </summary>
	private static readonly string QuestionMaskEscaped;
	private static readonly string StarMaskEscaped;
	private static readonly Regex DefaultAbsolutePathRegEx;
	private static readonly Regex DefaultRelativePathRegEx;
	/// <summary>
	/// Strict-mode regexes are built only on the first switch into strict mode and then reused.
	/// </summary>
	private static Regex locEmptyPathWithBackslashRegEx;
	private static Regex locRelativePathWithBackslashRegEx;
	/// <summary>
	/// Regexes currently in force; IsAbsolutePath and IsRelativePath read these, and IsStrictMode
	/// swaps them.
	/// </summary>
	private static Regex AbsolutePathRegEx;
	private static Regex RelativePathRegEx;
	private static bool locAllowBackslashCharacterInNodePathMasks;

	/// <summary>
	/// The default regexes must exist before they are copied into the active fields, and
	/// DefaultAbsolutePathRegEx doubles as the lock object for IsStrictMode.
	/// </summary>
	static NodePath2()
	{
		NodePath2.WindowsSeparators = new char[] { '/', ':', '\\' };
		NodePath2.PathSeparators = new char[] { '/', ':' };
		NodePath2.VolumeRootSuffix = StringFormatter.Format("{0}{1}", ':', '/');
		NodePath2.QuestionMaskEscaped = Regex.Escape("?");
		NodePath2.StarMaskEscaped = Regex.Escape("*");
		NodePath2.DefaultAbsolutePathRegEx = NodePath2.EmptyPathMaskToRegEx(NodePath2.AbsolutePathPattern);
		NodePath2.DefaultRelativePathRegEx = NodePath2.EmptyPathMaskToRegEx(NodePath2.RelativePathPattern);
		NodePath2.locAllowBackslashCharacterInNodePathMasks = false;
		NodePath2.AbsolutePathRegEx = NodePath2.DefaultAbsolutePathRegEx;
		NodePath2.RelativePathRegEx = NodePath2.DefaultRelativePathRegEx;
	}

	public static bool IsStrictMode
	{
		get
		{
			// The readonly default regex is the lock, so the getter and the setter serialize on
			// one object and the flag changes together with the regex pair.
			lock (NodePath2.DefaultAbsolutePathRegEx)
			{
				return NodePath2.locAllowBackslashCharacterInNodePathMasks;
			}
		}
		set
		{
			lock (NodePath2.DefaultAbsolutePathRegEx)
			{
				if (value)
				{
					// Both strict regexes are created in this one branch, so the relative one is
					// non-null whenever the absolute one is.
					if (NodePath2.locEmptyPathWithBackslashRegEx == null)
					{
						NodePath2.locEmptyPathWithBackslashRegEx = NodePath2.EmptyPathMaskToRegEx(NodePath2.StrictAbsolutePathPattern);
						NodePath2.locRelativePathWithBackslashRegEx = NodePath2.EmptyPathMaskToRegEx(NodePath2.StrictRelativePathPattern);
					}
					NodePath2.AbsolutePathRegEx = NodePath2.locEmptyPathWithBackslashRegEx;
					NodePath2.RelativePathRegEx = NodePath2.locRelativePathWithBackslashRegEx;
				}
				else
				{
					NodePath2.AbsolutePathRegEx = NodePath2.DefaultAbsolutePathRegEx;
					NodePath2.RelativePathRegEx = NodePath2.DefaultRelativePathRegEx;
				}
				NodePath2.locAllowBackslashCharacterInNodePathMasks = value;
			}
		}
	}

	/// <summary>
	/// Off strict mode, backslash counts as a separator and is rejected in names; in strict mode
	/// only slash and colon are.
	/// </summary>
	public static char[] ActiveSeparators
	{
		get
		{
			if (!NodePath2.IsStrictMode)
			{
				return NodePath2.WindowsSeparators;
			}
			else
			{
				return NodePath2.PathSeparators;
			}
		}
	}

	public static bool IsRelativePath(string path)
	{
		return NodePath2.RelativePathRegEx.IsMatch(path);
	}

	public static bool IsAbsolutePath(string path)
	{
		return NodePath2.AbsolutePathRegEx.IsMatch(path);
	}

	/// <summary>
	/// This is an iterator, so the null check and the ArgumentException from EnsureTrailingSlash on
	/// an empty string only fire when enumeration starts, not at the call.
	/// </summary>
	public static IEnumerable<string> EnumeratePathSegments(string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		absolutePath = NodePath2.EnsureTrailingSlash(absolutePath);
		string[] nodeNames = absolutePath.Split('/');
		// The loop stops one short of the split length. After the trailing slash is ensured the
		// last element is always empty, so only that empty element is skipped: "vol:/a/b"
		// yields "vol:", "a" and "b".
		for (int i = 0; i < nodeNames.Length - 1; i++)
		{
			yield return nodeNames[i];
		}
	}

	/// <summary>
	/// Trailing slashes are trimmed before splitting, so "vol:/a/b/" gives "vol:", "a", "b", and
	/// "vol:/" gives just "vol:".
	/// </summary>
	public static ByteSegment<string> SplitPath(string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		if (string.IsNullOrEmpty(absolutePath))
		{
			return ByteSegment<string>.Empty;
		}
		absolutePath = NodePath2.TrimTrailingSlash(absolutePath);
		return (ByteSegment<string>)absolutePath.Split('/');
	}

	public static string GetExtension(NodeLocation path)
	{
		return GetExtension((string)path);
	}

	/// <summary>
	/// Keeps the input's trailing-slash state: "vol:/a/b" becomes "a/b", "vol:/a/" becomes "a/",
	/// and input with no colon-slash comes back unchanged.
	/// </summary>
	public static string RemoveVolumeRoot(this string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		if (absolutePath == string.Empty)
		{
			return absolutePath;
		}
		bool isDirectory = NodePath2.HasTrailingSlash(absolutePath);
		// Adding the slash first lets a bare "vol:" become "vol:/", so the suffix is found and the
		// result is empty.
		string path = NodePath2.EnsureTrailingSlash(absolutePath);
		int rootIndex = path.IndexOf(VolumeRootSuffix, StringComparison.OrdinalIgnoreCase);
		if (rootIndex == -1)
		{
			return absolutePath;
		}
		string result = path.Substring(rootIndex + VolumeRootSuffix.Length);
		return isDirectory ? result : NodePath2.TrimTrailingSlash(result);
	}

	/// <summary>
	/// TrimEnd removes every trailing colon, so "vol::" becomes "vol".
	/// </summary>
	public static string StripTrailingColon(this string nodeName)
	{
		if (string.IsNullOrEmpty(nodeName))
		{
			throw new ArgumentNullException("name");
		}
		return nodeName.TrimEnd(':');
	}

	/// <summary>
	/// A volume root is its own parent. Otherwise the text before the last slash is kept, and empty
	/// or colon-led results become InvalidPathMarker.
	/// </summary>
	public static string GetParentPath(this string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		if (NodePath2.EndsWithVolumeRoot(absolutePath))
		{
			return absolutePath;
		}
		string path = NodePath2.EndsWithSlash(absolutePath) ? absolutePath.Substring(0, absolutePath.Length - 2) : absolutePath;
		int lastIndexOfSlash = path.LastIndexOf('/');
		if (lastIndexOfSlash == -1)
		{
			return NodePath2.InvalidPathMarker;
		}
		string result = path.Substring(0, lastIndexOfSlash);
		// Re-adds the root slash, so the parent of "vol:/a" is "vol:/" and not "vol:".
		if (result.Length > 0 && result[result.Length - 1] == ':')
		{
			result = NodePath2.EnsureTrailingSlash(result);
		}
		return NodePath2.ToValidPath(result);
	}

	/// <summary>
	/// Returns the last name after dropping one trailing slash: "vol:/a/b.txt" and "vol:/a/b.txt/"
	/// both give "b.txt". A path with no slash gives the marker.
	/// </summary>
	public static string GetFileName(this string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		string path = absolutePath[absolutePath.Length - 1] == '/' ? absolutePath.Substring(0, absolutePath.Length - 1) : absolutePath;
		int lastIndexOfSlash = path.LastIndexOf('/');
		if (lastIndexOfSlash == -1)
		{
			return NodePath2.InvalidPathMarker;
		}
		return NodePath2.ToValidPath(path.Substring(lastIndexOfSlash + 1));
	}

	/// <summary>
	/// Returns the text before the first colon, so "vol:/a" gives "vol". With no colon, the marker
	/// is returned.
	/// </summary>
	public static string GetVolumeName(this string absolutePath)
	{
		if (absolutePath == null)
		{
			throw new ArgumentNullException("absolutePath");
		}
		int firstRootIndex = absolutePath.IndexOf(':');
		if (firstRootIndex == -1)
		{
			return NodePath2.InvalidPathMarker;
		}
		string rootPath = absolutePath.Substring(0, firstRootIndex);
		if (StringFormatter.IsNullOrEmpty(rootPath))
		{
			return NodePath2.InvalidPathMarker;
		}
		return rootPath;
	}

	/// <summary>
	/// Skips null and empty names. A slash is added after each name that lacks one unless it sits
	/// at the last index, so ("a","b/","c") gives "a/b/c". Because only the index is checked,
	/// ("a","b","") gives "a/b/".
	/// </summary>
	public static string JoinSegments(params string[] nodeNames)
	{
		StringBuilder path = new StringBuilder();
		for (int i = 0; i < nodeNames.Length; i++)
		{
			string nodeName = nodeNames[i];
			if (!string.IsNullOrEmpty(nodeName))
			{
				path.Append(nodeName);
				if (!nodeName.HasTrailingSlash() && i != nodeNames.Length - 1)
				{
					path.Append('/');
				}
			}
		}
		return path.ToString();
	}

	/// <summary>
	/// Trailing slashes are trimmed from both parts before one slash is placed between them.
	/// ("vol:/","b") gives "vol:/b" and ("vol:/a/","b/") gives "vol:/a/b".
	/// </summary>
	public static string CombinePaths(string parentPath, string name)
	{
		if (string.IsNullOrEmpty(parentPath))
		{
			return string.IsNullOrEmpty(name) ? string.Empty : name;
		}
		if (string.IsNullOrEmpty(name))
		{
			return parentPath;
		}
		string part1 = NodePath2.TrimTrailingSlash(parentPath);
		string part2 = NodePath2.TrimTrailingSlash(name);
		return StringFormatter.Format("{0}/{1}", part1, part2);
	}

	/// <summary>
	/// The first element is the volume name and always gets colon-slash. Later elements lose one
	/// leading slash and get a slash unless they already end with one or are last:
	/// ("vol","a","/b/","c") gives "vol:/a/b/c".
	/// </summary>
	public static string JoinPaths(params string[] nodeNames)
	{
		StringBuilder result = new StringBuilder();
		bool isFirstPath = false;
		for (int i = 0; i < nodeNames.Length; i++)
		{
			string nodeName = nodeNames[i];
			if (!isFirstPath)
			{
				result.Append(nodeName);
				result.Append(':');
				result.Append('/');
				isFirstPath = true;
				continue;
			}
			bool dirStart = NodePath2.StartsWithSlash(nodeName);
			string path = !dirStart ? nodeName : nodeName.Substring(1);
			result.Append(path);
			if (NodePath2.ShouldAppendSeparator(nodeNames, path, nodeName, i))
			{
				result.Append('/');
			}
		}
		return result.ToString();
	}

	/// <summary>
	/// All leading slashes of path are removed, so ("vol","/a/b") gives "vol:/a/b".
	/// </summary>
	public static string CreateVolumePath(string localRootPath, string path)
	{
		string part2 = NodePath2.TrimLeadingSlash(path);
		return StringFormatter.Format("{0}:/{1}", localRootPath, part2);
	}

	/// <summary>
	/// If either relative part is empty after trimming, it falls back to the two-part form, so no
	/// doubled slash comes from an empty part.
	/// </summary>
	public static string CreateVolumePathPair(string localRootPath, string parentPath, string path)
	{
		string part2 = NodePath2.TrimLeadingSlash(parentPath);
		string part3 = NodePath2.TrimLeadingSlash(path);
		if (string.IsNullOrEmpty(part2))
		{
			return NodePath2.CreateVolumePath(localRootPath, part3);
		}
		if (string.IsNullOrEmpty(part3))
		{
			return NodePath2.CreateVolumePath(localRootPath, part2);
		}
		return string.Format("{0}:/{1}/{2}", localRootPath, part2, part3);
	}

	/// <summary>
	/// nodeName1 is the element with its leading slash removed and item is the raw element. An
	/// element that was only "/" therefore adds nothing, and the last-character test never runs on
	/// an empty string.
	/// </summary>
	private static bool ShouldAppendSeparator(string[] nodeNames, string nodeName1, string item, int nodeIndex)
	{
		if (string.IsNullOrEmpty(nodeName1))
		{
			return false;
		}
		char lastChar = item.Last();
		if (lastChar.Equals('/'))
		{
			return false;
		}
		return !NodePath2.IsLastNodeName(nodeNames, nodeIndex);
	}

	private static bool StartsWithSlash(string nodeName)
	{
		if (string.IsNullOrEmpty(nodeName))
		{
			return false;
		}
		char firstChar = nodeName[0];
		return firstChar.Equals('/');
	}

	/// <summary>
	/// Arguments are checked here, eagerly, because the iterator below is deferred. A mask of "*"
	/// or "" returns the source itself without filtering.
	/// </summary>
	public static IEnumerable<TSource> WhereNameMatches<TSource>(this IEnumerable<TSource> source, Func<TSource, string> nameSelector, string mask)
	{
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		if (nameSelector == null)
		{
			throw new ArgumentNullException("nameSelector");
		}
		if (mask == null)
		{
			throw new ArgumentNullException("mask");
		}
		if (mask != Wildcard && !mask.Equals(string.Empty))
		{
			return NodePath2.WhereMaskIterator(source, nameSelector, mask);
		}
		return source;
	}

	public static IEnumerable<string> WhereStringNameMatches(this IEnumerable<string> nodeNames, string mask)
	{
		if (nodeNames == null)
		{
			throw new ArgumentNullException("nodeNames");
		}
		if (mask == null)
		{
			throw new ArgumentNullException("mask");
		}
		if (mask != Wildcard && !mask.Equals(string.Empty))
		{
			return NodePath2.WhereMaskIterator(nodeNames, mask);
		}
		return nodeNames;
	}

	public static IEnumerable<Item> WhereMaskMatches<Item>(this IEnumerable<Item> nodeNames, string mask, Func<Item, string> getItemNameFunc)
	{
		if (nodeNames == null)
		{
			throw new ArgumentNullException("nodeNames");
		}
		if (mask == null)
		{
			throw new ArgumentNullException("mask");
		}
		if (getItemNameFunc == null)
		{
			throw new ArgumentNullException("getItemNameFunc");
		}
		if (mask != Wildcard && !mask.Equals(string.Empty))
		{
			return NodePath2.WhereMaskIterator(nodeNames, mask, getItemNameFunc);
		}
		return nodeNames;
	}

	/// <summary>
	/// Null, empty and names with active separators are invalid; the error text lists up to ten
	/// offending characters.
	/// </summary>
	public static ValidationResult3 ValidateNodeName(string nodeName, string localRootPath = null)
	{
		if (nodeName == null)
		{
			return new ValidationResult3
			{
				IsValid = false,
				ErrorReason = "Argument 'nodeName' cannot be null."
			};
		}
		if (nodeName.Length == 0)
		{
			return new ValidationResult3
			{
				IsValid = false,
				ErrorReason = "Argument 'nodeName' cannot be an empty string."
			};
		}
		// A name that is exactly the volume name plus its colon, compared without case, is
		// accepted even though it holds a colon.
		if (localRootPath != null && nodeName.Equals(localRootPath + ":", StringComparison.OrdinalIgnoreCase))
		{
			return (ValidationResult3)true;
		}
		char[] invalidChars = NodePath2.ActiveSeparators;
		if (nodeName.IndexOfAny(invalidChars) == -1)
		{
			return (ValidationResult3)true;
		}
		string detailErrReason = string.Empty;
		const int maxChar = 10;
		int counter = 0;
		int invalidCharIndex = -1;
		char? invalidChar = null;
		// Hits are gathered one separator at a time in ActiveSeparators order, not by position:
		// non-strict "a:b/c" lists '/' at 3 before ':' at 1.
		for (int i = 0; i < invalidChars.Length; i++)
		{
			char currentChar = invalidChars[i];
			for (int index = nodeName.IndexOf(currentChar); index != -1 && counter < maxChar; index = nodeName.IndexOf(currentChar, index + 1))
			{
				invalidChar = currentChar;
				invalidCharIndex = index;
				counter++;
				if (counter > 1)
				{
					detailErrReason += '\n';
				}
				detailErrReason += StringFormatter.Format("Character '{0}' at index '{1}'.", currentChar, invalidCharIndex);
			}
			if (counter >= maxChar)
			{
				break;
			}
		}
		string tipErrReason = "Hint: The 'NodePath.GetInvalidFileNameChars()' method returns characters that are prohibited in node names.";
		string errReason;
		// One hit gives a single sentence with its character and index; more hits give a header,
		// one line per hit, then the hint.
		if (counter == 1)
		{
			string firstErrorReason = StringFormatter.Format("Argument 'nodeName' contains prohibited character '{0}' at index '{1}'.", invalidChar, invalidCharIndex);
			errReason = StringFormatter.Format("{0} {1}", firstErrorReason, tipErrReason);
		}
		else
		{
			errReason = string.Format("{0}\n{1}\n{2}", "Argument 'nodeName' contains prohibited characters.", detailErrReason, tipErrReason);
		}
		return new ValidationResult3
		{
			IsValid = false,
			ErrorReason = errReason
		};
	}

	/// <summary>
	/// Throws ArgumentException on null or empty, so callers such as RemoveVolumeRoot guard for
	/// empty first.
	/// </summary>
	public static string EnsureTrailingSlash(this string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path");
		}
		if (NodePath2.HasTrailingSlash(path))
		{
			return path;
		}
		return path + "/";
	}

	public static string EnsureLeadingSlash(this string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path");
		}
		if (path[0] != '/')
		{
			return "/" + path;
		}
		return path;
	}

	public static bool HasTrailingSlash(this string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}
		return path[path.Length - 1] == '/';
	}

	public static NodeLocation ResolveNode(this string path, NodeLocation rootPath)
	{
		return (NodeLocation)NodePath2.ResolvePath(path, rootPath);
	}

	/// <summary>
	/// Empty or a lone "/" means the root itself, and any colon marks the input as already
	/// absolute. Otherwise the path is joined under the root: "/x/y" under "vol:/d" gives
	/// "vol:/d/x/y".
	/// </summary>
	public static string ResolvePath(this string path, NodeLocation rootPath)
	{
		if (path == null)
		{
			throw new ArgumentNullException("path");
		}
		if (rootPath == null)
		{
			throw new ArgumentNullException("rootPath");
		}
		if (path == string.Empty || (path.Length == 1 && path.First() == '/'))
		{
			return rootPath.Path;
		}
		if (NodePath2.HasVolumeSeparator(path))
		{
			return path;
		}
		return NodePath2.CombinePaths(rootPath.Path, NodePath2.TrimLeadingSlash(path));
	}

	public static bool HasVolumeSeparator(this string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}
		return path.IndexOf(':') > -1;
	}

	public static string TrimLeadingSlash(this string path)
	{
		if (path == null)
		{
			throw new ArgumentNullException("path");
		}
		return path.TrimStart('/');
	}

	public static string TrimTrailingSlash(this string path)
	{
		if (path == null)
		{
			throw new ArgumentNullException("path");
		}
		return path.TrimEnd('/');
	}

	public static Stream ToNodeStream(this NodeLocation path)
	{
		return NodePath2.ToStream((string)path);
	}

	/// <summary>
	/// Encodes the path as UTF-8 into a new memory stream; ReadAllText reverses this.
	/// </summary>
	public static Stream ToStream(this string path)
	{
		if (path == null)
		{
			throw new ArgumentNullException("path");
		}
		return new MemoryStream(Encoding.UTF8.GetBytes(path));
	}

	/// <summary>
	/// Rewinds and then reads Length bytes, so the stream must support Position and Length; the
	/// whole content is read whatever the earlier position was.
	/// </summary>
	public static string ReadAllText(this Stream pathStream)
	{
		if (pathStream == null)
		{
			throw new ArgumentNullException("pathStream");
		}
		if (pathStream.Position != 0L)
		{
			pathStream.Position = 0L;
		}
		byte[] buffer = new byte[pathStream.Length];
		StreamExtensions.ReadExactly(pathStream, buffer, 0, buffer.Length);
		return Encoding.UTF8.GetString(buffer);
	}

	public static string NormalizeSeparators(this string originalPath)
	{
		if (originalPath == null)
		{
			throw new ArgumentNullException("originalPath");
		}
		return originalPath.Replace('\\', '/');
	}

	/// <summary>
	/// The reverse of what the name may suggest: in strict mode the path is returned untouched,
	/// because backslash is a legal name character there, and otherwise every backslash becomes a
	/// slash.
	/// </summary>
	public static string NormalizeIfStrict(this string originalPath)
	{
		if (originalPath == null)
		{
			throw new ArgumentNullException("originalPath");
		}
		if (NodePath2.IsStrictMode)
		{
			return originalPath;
		}
		return originalPath.Replace('\\', '/');
	}

	/// <summary>
	/// Returns the text from the last dot, dot included, when that dot is in the final name:
	/// "a/b.tar.gz" gives ".gz", while "vol:/a.b/c" and "a/b." give empty.
	/// </summary>
	public static string GetExtension(this string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return string.Empty;
		}
		string trimmedPath = NodePath2.TrimTrailingSlash(path);
		int lastDotIndex = trimmedPath.LastIndexOf('.');
		// The -1 test comes first, so EndsWithDot never sees an empty string, such as "/" after
		// trimming.
		if (lastDotIndex == -1 || NodePath2.EndsWithDot(trimmedPath))
		{
			return string.Empty;
		}
		// The two indexes can never be equal, so this means the dot comes after the last slash.
		if (trimmedPath.LastIndexOf('/') <= lastDotIndex)
		{
			return trimmedPath.Substring(lastDotIndex);
		}
		return string.Empty;
	}

	/// <summary>
	/// Must pass the active absolute regex and end with colon-slash, so "vol:/" is a root and
	/// "vol:/a/" is not.
	/// </summary>
	public static bool IsVolumeRoot(this string path)
	{
		if (NodePath2.IsAbsolutePath(path))
		{
			return path.EndsWith(NodePath2.VolumeRootSuffix);
		}
		return false;
	}

	/// <summary>
	/// The extension is taken from the full path and its length is cut from the file name:
	/// "vol:/a/b.txt" gives "b".
	/// </summary>
	public static string GetFileNameWithoutExtension(this string path)
	{
		string fileName = NodePath2.GetFileName(path);
		if (string.IsNullOrEmpty(fileName))
		{
			return string.Empty;
		}
		string extension = NodePath2.GetExtension(path);
		if (string.IsNullOrEmpty(extension))
		{
			return fileName;
		}
		return fileName.Substring(0, fileName.Length - extension.Length);
	}

	private static bool IsLastNodeName(string[] nodeNames, int index)
	{
		return index == nodeNames.Length - 1;
	}

	/// <summary>
	/// Deferred: the mask regex is built, and the names are tested, only once enumeration begins.
	/// </summary>
	private static IEnumerable<TSource> WhereMaskIterator<TSource>(IEnumerable<TSource> source, Func<TSource, string> nameSelector, string mask)
	{
		Regex maskRegEx = NodePath2.MaskToRegEx(mask);
		using (IEnumerator<TSource> enumerator = source.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				TSource item = enumerator.Current;
				if (maskRegEx.IsMatch(nameSelector(item)))
				{
					yield return item;
				}
			}
		}
	}

	private static bool EndsWithDot(string path)
	{
		return path.Last() == '.';
	}

	private static bool EndsWithSlash(string path)
	{
		return path[path.Length - 1] == '/';
	}

	private static IEnumerable<string> WhereMaskIterator(IEnumerable<string> nodeNames, string mask)
	{
		Regex maskRegEx = NodePath2.MaskToRegEx(mask);
		using (IEnumerator<string> enumerator = nodeNames.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				string item = enumerator.Current;
				if (maskRegEx.IsMatch(item))
				{
					yield return item;
				}
			}
		}
	}

	private static IEnumerable<Item> WhereMaskIterator<Item>(IEnumerable<Item> nodeNames, string mask, Func<Item, string> getItemNameFunc)
	{
		Regex maskRegEx = NodePath2.MaskToRegEx(mask);
		using (IEnumerator<Item> enumerator = nodeNames.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Item item = enumerator.Current;
				if (maskRegEx.IsMatch(getItemNameFunc(item)))
				{
					yield return item;
				}
			}
		}
	}

	/// <summary>
	/// Escapes the whole mask, then turns escaped '?' into '.' and escaped '*' into '.*', anchored
	/// at both ends: "*.txt" becomes "^.*\.txt$". No options are set, so matching is
	/// case-sensitive.
	/// </summary>
	private static Regex MaskToRegEx(string mask)
	{
		string escapedMask = Regex.Escape(mask);
		string regStr;
		regStr = PathMaskBeginRestriction + escapedMask.Replace(NodePath2.QuestionMaskEscaped, ".").Replace(NodePath2.StarMaskEscaped, ".*") + PathMaskEndRestriction;
		return new Regex(regStr);
	}

	/// <summary>
	/// An empty result, or one that starts with a colon (for example a bare volume separator), is
	/// reported as the marker.
	/// </summary>
	private static string ToValidPath(string absolutePath)
	{
		if (StringFormatter.IsNullOrEmpty(absolutePath))
		{
			return NodePath2.InvalidPathMarker;
		}
		char firstChar = absolutePath[0];
		if (firstChar.Equals(':'))
		{
			return NodePath2.InvalidPathMarker;
		}
		return absolutePath;
	}

	private static bool EndsWithVolumeRoot(string absolutePath)
	{
		return absolutePath.EndsWith(StringFormatter.Format("{0}{1}", ':', '/'));
	}

	/// <summary>
	/// Used for the path-shape patterns, which match without case and culture-independently, unlike
	/// the case-sensitive mask regexes.
	/// </summary>
	private static Regex EmptyPathMaskToRegEx(string mask)
	{
		return new Regex(mask, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
	}
}
