using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rebex.IO.FileSystem;

/// <summary>
/// Represents a path in a virtual filesystem.
/// </summary>
sealed class NodeLocation : IEquatable<NodeLocation>, IEnumerable<string>
{
	private const string CannotExtendRootMsg = "Could not add extension to the root path.";
	public const string InvalidPathPrefix = "Invalid Path - ";
	private static readonly IEqualityComparer<NodeLocation> _pathEqualityComparer;
	private static readonly string[] _noPathParts;

	/// <summary>
	/// Gets the path that is equal to <see cref="String.Empty"/>.
	/// </summary>
	public static NodeLocation EmptyPath;

	/// <summary>
	/// Caches the path splitting
	/// </summary>
	string[] _pathParts;

	readonly bool _isDirectory;
	readonly string _originalPath;
	readonly string _normalizedName;
	readonly NodePath _path;
	bool _isEmpty;
	string _normalized;


	public NodeLocation(string path) : this(path, null)
	{
	}

	internal NodeLocation(string stringPath, NodePath owner)
	{
		if (stringPath == null) throw new ArgumentNullException(nameof(stringPath));
		// An empty string gives the empty path. FullPath stays null, RootRelative is empty, and
		// GetOwner returns null.
		if (stringPath.Equals(string.Empty)) {
			IsEmpty = true;
			RawPath = string.Empty;
			_normalizedName = string.Empty;
			return;
		}
		var normalized = NodePath2.EnsureTrailingSlash(stringPath);
		// The trailing slash is added before the absolute check. RawPath therefore always ends
		// with it, even for files.
		if (!NodePath2.IsAbsolutePath(normalized)) throw new NodePathException($"{InvalidPathPrefix}{stringPath}.");
		_originalPath = stringPath;
		// IsDirectory is true only for volume roots, not for other folder paths.
		_isDirectory = NodePath2.IsVolumeRoot(normalized);
		RawPath = normalized;
		// Must follow the _originalPath assignment, because GetRootedPath builds from it.
		_normalizedName = GetRootedPath();
		// RootRelative keeps a trailing slash only when the input had one or the path is a volume
		// root.
		if (!NodePath2.HasTrailingSlash(_originalPath) && !_isDirectory) _normalizedName = NodePath2.TrimTrailingSlash(_normalizedName);
		else _normalizedName = NodePath2.EnsureTrailingSlash(_normalizedName);
		if (_isDirectory) _originalPath = normalized;
		// A supplied owner is shared. Otherwise a new NodePath wraps this instance.
		_path = owner ?? new NodePath(this);
	}
	/// <summary>
	/// Gets the last path part.
	/// </summary>
	/// <value>The last path part, "/" for a volume root or an empty string for an empty path.</value>
	public string FileName
	{
		get {
			if (IsEmpty) return string.Empty;
			// A volume root reports "/" instead of a segment.
			if (IsDirectory) return "/";
			var parts = GetSegments();
			if (parts.Length == 0) return string.Empty;
			return parts[parts.Length - 1];
		}
	}
	/// <summary>
	/// Gets the filename without its extension.
	/// </summary>
	public string BaseName
	{
		get {
			if (IsEmpty) return string.Empty;
			if (IsDirectory) return "/";
			var result = NodePath2.GetFileNameWithoutExtension(RawPath);
			if (result.Equals("*______EOF______*", StringComparison.OrdinalIgnoreCase))
			{
				return string.Empty;
			}
			return result;
		}
	}

	/// <summary>
	/// Gets the volume root.
	/// </summary>
	public NodeLocation Root
	{
		get {
			if (IsEmpty) return EmptyPath;
			// Goes through the implicit string conversion, so each call returns a new instance.
			return NodePath2.EnsureTrailingSlash(Drive + ":");
		}
	}

	/// <summary>
	/// Gets a value indicating whether the path has an extension.
	/// </summary>
	public bool HasExtension
	{
		get { return !string.IsNullOrEmpty(Extension); }
	}

	/// <summary>
	/// Gets the path parts.
	/// </summary>
	public IEnumerable<string> Segments
	{
		get { return GetSegments(); }
	}

	/// <summary>
	/// Gets the parent.
	/// </summary>
	/// <value>The parent.</value>
	public NodeLocation Parent
	{
		get {
			if (IsEmpty) return EmptyPath;
			// The parent of a volume root is the empty path, not the root itself.
			if (NodePath2.IsVolumeRoot(RawPath)) return EmptyPath;
			return NodePath2.GetParentPath(RawPath);
		}
	}

	/// <summary>
	/// Gets the filename extension.
	/// </summary>
	public string Extension
	{
		get {
			if (!IsEmpty) return NodePath2.GetExtension(RawPath);
			return string.Empty;
		}
	}

	/// <summary>
	/// Gets the comparer that perform case insensitive evaluation
	/// </summary>
	public static IEqualityComparer<NodeLocation> Comparer
	{
		get { return _pathEqualityComparer; }
	}

	public static bool IsCaseSensitive
	{
		get { return NodePath2.IsStrictMode; }
		set { NodePath2.IsStrictMode = value; }
	}

	/// <summary>
	/// Gets a value indicating whether the path is empty.
	/// </summary>
	public bool IsEmpty
	{
		get { return _isEmpty; }
		private set { _isEmpty = value; }
	}

	public string RawPath
	{
		get { return _normalized; }
		set { _normalized = value; }
	}

	/// <summary>
	/// Gets the volume name.
	/// </summary>
	public string Drive
	{
		get {
			if (!IsEmpty) return NodePath2.GetVolumeName(RawPath);
			return string.Empty;
		}
	}

	public bool IsDirectory
	{
		get { return _isDirectory; }
	}

	public string RootRelative
	{
		get { return _normalizedName; }
	}

	/// <summary>
	/// Gets the fullpath
	/// </summary>
	public string FullPath
	{
		get { return _originalPath; }
	}

	public static char[] Separators
	{
		get { return NodePath2.ActiveSeparators; }
	}

	/// <summary>
	/// Gets part from path at index.
	/// </summary>
	/// <param name="index">Index.</param>
	public string this[int index]
	{
		// An index outside the segments throws from the array access.
		get { return GetSegments()[index]; }
	}

	/// <summary>
	/// Get enumerator for path parts.
	/// </summary>
	/// <returns>Enumerator.</returns>
	IEnumerator IEnumerable.GetEnumerator()
	{
		return this.GetEnumerator();
	}

	/// <summary>
	/// Enumerate for path parts.
	/// </summary>
	/// <returns>Enumerator.</returns>
	public IEnumerator<string> GetEnumerator()
	{
		return ((IEnumerable<string>)GetSegments()).GetEnumerator();
	}

	public bool Equals(NodeLocation other)
	{
		// Compares RawPath ordinally, ignoring case. This must stay consistent with GetHashCode
		// and Comparer.
		if (other != null) return other.RawPath.Equals(RawPath, StringComparison.OrdinalIgnoreCase);
		return false;
	}

	/// <summary>
	/// Gets deepness of current path.
	/// </summary>
	/// <returns>Path count.</returns>
	public int SegmentCount()
	{
		if (!IsEmpty) return GetSegments().Length;
		return 0;
	}

	/// <summary>
	/// Gets subpath on given deepness.
	/// </summary>
	/// <param name="subPathIndex">Deepness we need subpath for.</param>
	/// <returns>SubPath.</returns>
	/// <exception cref="ArgumentOutOfRangeException"> - Thrown when deepness does not suite current path.</exception>
	public NodeLocation Truncate(int subPathIndex)
	{
		// Any other index on the empty path throws, since count is then -1.
		if (IsEmpty && subPathIndex == 0) return this;
		var count = SegmentCount() - 1;
		if (subPathIndex < 0) {
			throw new ArgumentOutOfRangeException ("subPathIndex");
		}
		if (subPathIndex > count) {
			throw new ArgumentOutOfRangeException("subPathIndex");
		}
		// The last index returns this unchanged, keeping its trailing slash.
		if (subPathIndex == count) return this;
		var depth = subPathIndex + 1;
		var parts = GetSegments();
		// Starts with one separator between each pair of kept segments. This assumes RawPath
		// begins with the first segment and separates segments by a single character. For segments
		// "a", "bc", "d" and index 1: depth 2, length 1 + 1 + 2 = 4.
		var length = depth - 1;
		var index = 0;
		while (index < depth) {
			length += parts[index].Length;
			index++;
		}
		return RawPath.Substring(0, length);
	}

	public override bool Equals(object obj)
	{
		if (obj == null) return false;
		if (ReferenceEquals(this, obj)) return true;
		// Requires the exact runtime type, matching the comparer's type check.
		return obj.GetType() == this.GetType() && Equals((NodeLocation) obj);
	}

	public override int GetHashCode()
	{
		return StringComparer.OrdinalIgnoreCase.GetHashCode(RawPath);
	}

	/// <summary>
	/// Extends the path with the specified part.
	/// </summary>
	/// <param name="pathPart">Path part which extends the path.</param>
	/// <returns>Extended path object.</returns>
	/// <exception cref="System.ArgumentException">If <c>null</c> or <see cref="String.Empty"/> is passed as an argument value.</exception>
	public NodeLocation Combine(string pathPart)
	{
		// The empty path returns itself before pathPart is validated, so a null part does not
		// throw there.
		if (IsEmpty) return this;
		if (string.IsNullOrEmpty(pathPart)) throw new ArgumentException("pathPart");
		return NodePath2.CombinePaths(RawPath, pathPart);
	}

	/// <summary>
	/// Appends the specified extension to the path.
	/// </summary>
	/// <param name="extension">An extension to be appended.</param>
	/// <returns>Modified path.</returns>
	///	<exception cref="System.ArgumentException">If <c>null</c> or <see cref="String.Empty"/> is passed as an argument value.</exception>
	public NodeLocation WithExtension(string extension)
	{
		if (IsEmpty) return this;
		if (_isDirectory) throw new NodePathException(CannotExtendRootMsg);
		if (string.IsNullOrEmpty(extension)) throw new ArgumentException(nameof(extension));

		var normalizedExtension = extension;
		// "txt" and ".txt" give the same result.
		if (normalizedExtension[0] != '.') normalizedExtension = "." + normalizedExtension;

		// Removes the trailing slash RawPath carries so the extension attaches to the name. For
		// example "/dir/file/" becomes "/dir/file.txt".
		var normalizedPath = NodePath2.TrimTrailingSlash(RawPath);

		// /path. -> /path
		if (normalizedPath[normalizedPath.Length - 1] == '.') {
			normalizedPath = normalizedPath.Substring(0, normalizedPath.Length - 1);
		}

		// The concatenated string is parsed again through the implicit conversion.
		return (normalizedPath + normalizedExtension);
	}

	/// <summary>
	/// Replaces the extension of the path with the given <paramref name="extension"/>.
	/// </summary>
	/// <param name="extension"></param>
	public NodeLocation ChangeExtension(string extension)
	{
		// Removing first keeps a path like "/a.txt" from becoming "/a.txt.bin".
		return WithoutExtension().WithExtension(extension);
	}

	/// <summary>
	/// Returns the path without its extension.
	/// </summary>
	public NodeLocation WithoutExtension()
	{
		// A path without an extension, including the empty path, is returned as is.
		if (!HasExtension) return this;
		if (NodePath2.IsVolumeRoot(RawPath)) return this;
		return NodePath2.EnsureTrailingSlash(NodePath2.GetParentPath(RawPath)) + NodePath2.GetFileNameWithoutExtension(RawPath);
	}

	public string GetRootedPath()
	{
		if (IsEmpty) return string.Empty;
		return "/" + NodePath2.RemoveVolumeRoot(_originalPath);
	}

	/// <summary>
	/// Returns a value indicating whether the path begins with the specified path.
	/// </summary>
	/// <param name="otherPath">Path to compare.</param>
	/// <returns>True on success, false otherwise.</returns>
	public bool StartsWithPath(NodeLocation otherPath)
	{
		if (otherPath == null) throw new ArgumentNullException("otherPath");
		// An empty prefix matches only an empty path.
		if (otherPath.IsEmpty) return IsEmpty;
		// The match is a case-insensitive prefix match on RawPath.
		if (!IsEmpty) return RawPath.StartsWith(otherPath.RawPath, StringComparison.OrdinalIgnoreCase);
		return false;
	}

	/// <summary>
	/// Compare two paths.
	/// </summary>
	/// <param name="left">First path.</param>
	/// <param name="right">Second path.</param>
	/// <returns>Result.</returns>
	public static bool operator ==(NodeLocation left, NodeLocation right)
	{
		return Equals(left, right);
	}

	/// <summary>
	/// Compare two paths.
	/// </summary>
	/// <param name="left">First path.</param>
	/// <param name="right">Second path.</param>
	/// <returns>Result.</returns>
	public static bool operator !=(NodeLocation left, NodeLocation right)
	{
		return !Equals(left, right);
	}

	/// <summary>
	/// Gets the string representation of a path.
	/// </summary>
	/// <returns>Returns a string that represents the current object.</returns>
	/// <seealso cref="System.Object.ToString"/>
	public override string ToString()
	{
		return FullPath;
	}

	/// <summary>
	/// Returns the full path string.
	/// </summary>
	/// <returns>A string representation of the current path instance.</returns>
	public static explicit operator string(NodeLocation path)
	{
		return path.FullPath;
	}

	/// <summary>
	/// Creates an instance of <see cref="NodeLocation"/> class an returns its value.
	/// </summary>
	/// <param name="path">String path for new <see cref="NodeLocation"/> instance creation.</param>
	/// <returns>New instance of <see cref="NodeLocation"/>.</returns>
	public static implicit operator NodeLocation(string path)
	{
		return new NodeLocation(path);
	}

	public static NodeLocation CreateFromParts(params string[] pathParts)
	{
		return NodePath2.JoinSegments(pathParts);
	}

	/// <summary>
	/// Concatenates the specified path and parts into one path.
	/// </summary>
	/// <param name="path">Path to extend.</param>
	/// <param name="pathParts">Path parts which extend the path.</param>
	/// <returns>Extended path object.</returns>
	public static NodeLocation CombineWith(NodeLocation path, params string[] pathParts)
	{
		// The path's FullPath goes first, so the parts are appended after it.
		return NodePath2.JoinSegments(pathParts.Prepend (path.FullPath).ToArray ());
	}

	/// <summary>
	/// Concatenates the path parts into one path.
	/// </summary>
	/// <param name="basePath">Staring path.</param>
	/// <param name="pathParts">Path parts.</param>
	/// <returns>Merged path.</returns>
	public static NodeLocation CreateFromRoot(string basePath, params string[] pathParts)
	{
		return NodePath2.JoinPaths(pathParts.Prepend (basePath).ToArray ());
	}

	public static NodeLocation CreateFromThree(string firstPart, string secondPart, string thirdPart)
	{
		return NodePath2.CreateVolumePathPair(firstPart, secondPart, thirdPart);
	}

	/// <summary>
	/// Concatenates the specified path parts into one path.
	/// </summary>
	/// <param name="firstVirtualPathpart">First path part.</param>
	/// <param name="secondVirtualPathpart">Second path part.</param>
	/// <returns>Merged Path.</returns>
	public static NodeLocation CreateFromPair(string firstVirtualPathpart, string secondVirtualPathpart)
	{
		return NodePath2.CreateVolumePath(firstVirtualPathpart, secondVirtualPathpart);
	}

	public static NodeLocation CreateWithOwner (string firstVirtualPathpart, string secondVirtualPathpart, NodePath owner)
	{
		return new NodeLocation(NodePath2.CreateVolumePath (firstVirtualPathpart, secondVirtualPathpart), owner);
	}

	/// <summary>
	/// Returns the owner of this path.
	/// </summary>
	/// <returns></returns>
	public NodePath GetOwner ()
	{
		return _path;
	}

	public static bool IsEmptyPath(NodeLocation path)
	{
		// Null counts as empty.
		if (path != null) return path.IsEmpty;
		return true;
	}

	/// <summary>
	/// Caches the path splitting the first time it is being accessed.
	/// </summary>
	internal string[] GetSegments()
	{
		var pathParts = _pathParts;

		if (pathParts != null) // allows a data race, which is benign and saves us a synchronization primitive
			return pathParts;

		var segments = NodePath2.SplitPath (RawPath);
		// All paths with no segments share one empty array, so callers must not modify the
		// returned array.
		pathParts = segments.IsEmpty ? _noPathParts : segments.ToArray ();

		// Only the first array is published. A thread that loses the race returns its own equal
		// copy.
		Interlocked.CompareExchange (ref _pathParts, pathParts, null);
		return pathParts;
	}

	static NodeLocation ()
	{
		_pathEqualityComparer = new NodeLocationEqualityComparer ();
		_noPathParts = new string[0];
		// EmptyPath is built last, after the comparer and the shared empty array are in place.
		EmptyPath = new NodeLocation (String.Empty);
	}

	/// <summary>
	/// Case insensitive path equality comparer.
	/// </summary>
	sealed class NodeLocationEqualityComparer : IEqualityComparer<NodeLocation>
	{
		/// <summary>
		/// Determines whether the specified two objects are equal.
		/// </summary>
		/// <param name="firstPath">First path.</param>
		/// <param name="secondPath">Second path.</param>
		/// <returns>True on success, false otherwise.</returns>
		public bool Equals(NodeLocation firstPath, NodeLocation secondPath)
		{
			if (ReferenceEquals(firstPath, secondPath)) return true;
			if (ReferenceEquals(firstPath, null)) return false;
			if (ReferenceEquals(secondPath, null)) return false;
			// Paths of different runtime types are never equal, even with the same RawPath.
			if (firstPath.GetType() != secondPath.GetType()) return false;
			return string.Equals(firstPath.RawPath, secondPath.RawPath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Gets the hash code for the specified object.
		/// </summary>
		/// <param name="obj">Path.</param>
		/// <returns>Hash.</returns>
		public int GetHashCode(NodeLocation obj)
		{
			// A null RawPath hashes to 0 so hashing never throws on it.
			if (obj.RawPath == null) return 0;
			return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.RawPath);
		}
	}
}
