using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Determines an access type to a node content.
/// </summary>
internal class AccessType : IEquatable<AccessType>
{
	public static readonly AccessType Unrestricted = new AccessType(SessionFlags.Unrestricted);

	public static readonly AccessType ReadOnly = new AccessType(SessionFlags.ReadOnly);

	public static readonly AccessType Exclusive = new AccessType(SessionFlags.Exclusive);

	/// <summary>
	/// Gets access kind.
	/// </summary>
	public SessionFlags Kind { get; private set; }

	/// <summary>
	/// Creates an instance of the <see cref="AccessType"/> with defined kind.
	/// </summary>
	/// <param name="kind">Access kind.</param>
	public AccessType(SessionFlags kind)
	{
		this.Kind = kind;
	}

	public bool Equals(AccessType? other)
	{
		if (ReferenceEquals(other, null))
			return false;
		if (ReferenceEquals(this, other))
			return true;

		return this.Kind == other.Kind;
	}

	public override bool Equals(object? obj)
	{
		if (ReferenceEquals(null, obj))
			return false;
		if (ReferenceEquals(this, obj))
			return true;

		// An exact type check keeps a subclass instance from ever equalling a base AccessType.
		if (obj.GetType() != GetType())
			return false;

		return Equals((AccessType)obj);
	}

	public override int GetHashCode()
	{
		// The hash uses only Kind, which matches Equals comparing only Kind.
		return (int)Kind;
	}

	public static bool operator ==(AccessType? left, AccessType? right)
	{
		return Equals(left, right);
	}

	public static bool operator !=(AccessType? left, AccessType? right)
	{
		return !Equals(left, right);
	}

	public override string ToString()
	{
		return StringFormatter.Format("AccessType: {0}", this.Kind);
	}
}

/// <summary>
/// Represents path object to be used within VFS.
/// </summary>
internal sealed class NodePath : IEnumerable<string>, IEquatable<NodePath>
{
	private const string DefaultPlaceholder = "placeholder";

	/// <summary>
	/// Path separator.
	/// </summary>
	public const string Separator = "/";

	/// <summary>
	/// Gets or sets a flag which determines the strict path mode.
	/// </summary>
	public static bool CaseSensitive
	{
		// This is a process-wide static. Changing it affects every path. The equality members of
		// this class still ignore case.
		get { return NodePath2.IsStrictMode; }
		set { NodePath2.IsStrictMode = value; }
	}

	private string? vfsFullName;

	/// <summary>
	/// Empty path.
	/// </summary>
	public static readonly NodePath EmptyPath = new NodePath(string.Empty);

	/// <summary>
	/// Creates a new instance of the <see cref="NodePath"/> class initialized by given path string.
	/// </summary>
	/// <param name="stringPath">The path string to parse the path from.</param>
	public NodePath(string stringPath)
	{
		if (stringPath == null)
			throw new ArgumentNullException(nameof(stringPath));

		// An empty string maps to the root location and caches an empty full name. Parsing is
		// skipped for it.
		if (stringPath.Equals(string.Empty))
		{
			vfsFullName = string.Empty;
			AbsolutePath = NodeLocation.Root;
			return;
		}

		this.vfsFullName = null;
		SplitPath(stringPath);
	}

	internal NodePath(NodeLocation absolutePath)
	{
		this.AbsolutePath = absolutePath ?? throw new ArgumentNullException(nameof(absolutePath));
	}

	public IEnumerator<string> GetEnumerator() => Segments.GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>
	/// Gets prefix of the path.
	/// </summary>
	public string Prefix
	{
		get
		{
			return AbsolutePath.HasRoot ? string.Empty : AbsolutePath.Prefix;
		}
	}

	/// <summary>
	/// Gets suffix of the path.
	/// </summary>
	public string Suffix
	{
		get
		{
			return AbsolutePath.HasRoot ? string.Empty : AbsolutePath.Suffix;
		}
	}

	/// <summary>
	/// Gets value indicating whether the path is absolute.
	/// </summary>
	public bool IsAbsolute
	{
		get
		{
			return AbsolutePath.IsAbsolute;
		}
	}

	/// <summary>
	/// Gets collection of the path parts.
	/// </summary>
	public IEnumerable<string> Segments
	{
		get
		{
			// A relative location has no segments. The first stored segment is the placeholder
			// root and is skipped, which is why the indexer adds one.
			if (AbsolutePath.IsRelative)
				return Enumerable.Empty<string>();

			return ArrayExtensions.AsSpan(AbsolutePath.GetSegments(), 1);
		}
	}

	/// <summary>
	/// Gets the parent path containing every part of the path except the last one.
	/// </summary>
	public NodePath Parent
	{
		get
		{
			return new NodePath(AbsolutePath.Parent);
		}
	}

	/// <summary>
	/// Gets name of the last part of the path.
	/// </summary>
	public string Name
	{
		get { return AbsolutePath.Name; }
	}

	/// <summary>
	/// Gets value indicating whether the path is relative.
	/// </summary>
	public bool IsRelative
	{
		get { return AbsolutePath.IsRelative; }
	}

	/// <summary>
	/// Gets string value of the path.
	/// </summary>
	public string Value
	{
		get { return AbsolutePath.Value; }
	}

	/// <summary>
	/// Gets value indicating whether the path has a root.
	/// </summary>
	public bool HasRoot
	{
		get { return AbsolutePath.HasRoot; }
	}

	/// <summary>
	/// Gets comparer for path comparing based on the full name.
	/// </summary>
	public static IEqualityComparer<NodePath> Comparer { get; } = new PathComparer();

	public int Depth
	{
		get
		{
			int directoryLength = AbsolutePath.GetDepth();

			// The placeholder segment is not counted. A depth of 0 from the location stays 0 and
			// does not become -1.
			if (directoryLength != 0)
				return directoryLength - 1;

			return 0;
		}
	}

	/// <summary>
	/// Gets the full name of this path.
	/// </summary>
	private string FullName
	{
		get
		{
			string? fullName = vfsFullName;
			if (fullName != null)
				return fullName;

			// The full name is derived from the value: relative gives an empty string, rooted
			// gives "/", and anything else gets a leading and a trailing slash. For example "a/b"
			// becomes "/a/b/".
			if (IsRelative)
				fullName = string.Empty;
			else if (AbsolutePath.HasRoot)
				fullName = Separator;
			else
				fullName = NodePath2.EnsureLeadingSlash(NodePath2.EnsureTrailingSlash(Value));

			// Threads may compute the full name at the same time. Only the first result is stored.
			// The string returned is the locally computed one, which is equal in value.
			Interlocked.CompareExchange(ref vfsFullName, fullName, null);
			return fullName;
		}
	}

	/// <summary>
	/// Gets i-th part of the path.
	/// </summary>
	[IndexerName("Part")]
	public string this[int index] => AbsolutePath.GetSegments()[index + 1];

	/// <summary>
	/// Splits a string path to its parts.
	/// </summary>
	/// <param name="path">The string path to split.</param>
	private void SplitPath(string path)
	{
		// A path that fails this check is rejected before parsing.
		if (!NodePath2.IsRelativePath(path))
			ThrowInvalidPath(path);

		try
		{
			// The leading slash is trimmed, and a placeholder root name is put in front so the
			// location is absolute.
			AbsolutePath = NodeLocation.Parse(DefaultPlaceholder, NodePath2.TrimLeadingSlash(path), this);
		}
		catch (Rebex.IO.FileSystem.NodePathException)
		{
			// Parse errors are thrown again with the invalid path in the message.
			ThrowInvalidPath(path);
		}
	}

	/// <summary>
	/// Equality comparer for path comparing based on FullName.
	/// </summary>
	private sealed class PathComparer : IEqualityComparer<NodePath>
	{
		public bool Equals(NodePath? firstPath, NodePath? secondPath)
		{
			if (ReferenceEquals(firstPath, secondPath))
				return true;

			if (firstPath is null)
				return false;

			if (secondPath is null)
				return false;

			// Two NodePath instances always have the same type here, because the class is sealed.
			if (firstPath.GetType() != secondPath.GetType())
				return false;

			// The comparison ignores case, whatever CaseSensitive is set to. GetHashCode below
			// uses the same rule.
			return string.Equals(firstPath.FullName, secondPath.FullName,
				StringComparison.OrdinalIgnoreCase);
		}

		public int GetHashCode(NodePath obj)
		{
			if (obj == null)
				return 0;

			return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FullName);
		}
	}

	/// <summary>
	/// Gets location of this instance.
	/// </summary>
	private NodeLocation AbsolutePath
	{
		get { return vfsAbsolutePath; }
		set { vfsAbsolutePath = value; }
	}

	/// <summary>
	/// Returns the path separator chars as an array.
	/// </summary>
	public static char[] GetInvalidChars()
	{
		return NodePath2.ActiveSeparators.ToArray();
	}

	/// <summary>
	/// Returns a new path without the given number of leading parts.
	/// </summary>
	public NodePath Skip(int count)
	{
		// One is added to count to step over the placeholder root segment.
		return new NodePath(AbsolutePath.Skip(count + 1));
	}

	/// <summary>
	/// Returns a new path joined with given path string.
	/// </summary>
	public NodePath Join(string path)
	{
		return new NodePath(AbsolutePath.Join(path));
	}

	/// <summary>
	/// Returns a new path with given path string appended.
	/// </summary>
	public NodePath Append(string path)
	{
		return new NodePath(AbsolutePath.Append(path));
	}

	/// <summary>
	/// Returns a new rooted path with given path string appended.
	/// </summary>
	public NodePath AppendToRoot(string path)
	{
		return ToRooted().Append(path);
	}

	/// <summary>
	/// Returns a rooted instance of this path.
	/// </summary>
	public NodePath ToRooted()
	{
		if (AbsolutePath.HasRoot)
			return this;
		return new NodePath(AbsolutePath.ToRooted());
	}

	/// <summary>
	/// Determines whether this path starts with given path.
	/// </summary>
	/// <param name="otherPath">The path to compare with.</param>
	public bool StartsWithPath(NodePath otherPath)
	{
		if (otherPath == null)
			throw new ArgumentNullException(nameof(otherPath));

		// For two non-relative paths the test is a prefix match on the full name, ignoring case.
		// The trailing slash means "/ab/" does not start with "/a/", but "/a/b/" does.
		if (!IsRelative && !otherPath.IsRelative)
			return FullName.StartsWith(otherPath.FullName, StringComparison.OrdinalIgnoreCase);

		// A relative path only starts with another relative path. An absolute path never starts
		// with a relative one.
		if (otherPath.IsRelative)
			return IsRelative;

		return false;
	}

	/// <summary>
	/// The vfs absolute path.
	/// </summary>
	private NodeLocation vfsAbsolutePath;

	/// <summary>
	/// Determines whether the specified path is equal to this instance.
	/// </summary>
	/// <param name="other">Another <see cref="NodePath"/> instance.</param>
	public bool Equals(NodePath? other)
	{
		return other != null && this.FullName.Equals(other.FullName, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Determines whether the specified object is equal to this instance.
	/// </summary>
	/// <param name="obj">Another object instance.</param>
	public override bool Equals(object? obj)
	{
		if (ReferenceEquals(this, obj))
			return true;

		if (obj == null)
			return false;

		if (obj.GetType() != this.GetType())
			return false;

		return Equals((NodePath)obj);
	}

	public static bool operator==(NodePath? left, NodePath? right)
	{
		return Equals(left, right);
	}

	public static bool operator!=(NodePath? left, NodePath? right)
	{
		return !Equals(left, right);
	}

	/// <summary>
	/// Gets string representation of the path.
	/// </summary>
	public override string ToString()
	{
		return Value;
	}

	/// <summary>
	/// Gets string representation of the path.
	/// </summary>
	public static explicit operator string(NodePath path)
	{
		return path.Value;
	}

	/// <summary>
	/// Implicit conversion from string to path.
	/// </summary>
	public static implicit operator NodePath(string path)
	{
		return new NodePath(path);
	}

	/// <summary>
	/// Gets path created by joining the parts.
	/// </summary>
	/// <param name="segments">Parts of the path.</param>
	public static NodePath Combine(params string[] segments)
	{
		return (NodePath)NodePath2.JoinSegments(segments);
	}

	/// <summary>
	/// Determines whether the path is null or empty.
	/// </summary>
	/// <param name="path">Path.</param>
	public static bool IsNullOrEmpty(NodePath? path)
	{
		if (path == null)
			return true;

		// A relative path counts as empty here.
		return path.IsRelative;
	}

	/// <summary>
	/// Gets the hash code of the full name ignoring case.
	/// </summary>
	public override int GetHashCode()
	{
		return StringComparer.OrdinalIgnoreCase.GetHashCode(FullName);
	}

	/// <summary>
	/// Returns the location of the path.
	/// </summary>
	internal NodeLocation ToNode()
	{
		return AbsolutePath;
	}

	private static void ThrowInvalidPath(string path)
	{
		throw new Rebex.IO.FileSystem.NodePathException(StringFormatter.Format("{0}{1}.", "Invalid Path - ", path));
	}
}

namespace Rebex.IO.FileSystem
{
	using System;

	/// <summary>
	/// Occurs when an invalid file system path is detected.
	/// </summary>
	internal class NodePathException : FileSystemException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="NodePathException"/> class.
		/// </summary>
		public NodePathException()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NodePathException"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		public NodePathException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NodePathException"/> class.
		/// </summary>
		/// <param name="message">Error message.</param>
		/// <param name="innerException">Inner exception.</param>
		public NodePathException(string message, Exception? innerException)
			: base(message, innerException)
		{
		}
	}
}
