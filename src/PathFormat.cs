/*
 * Describes one path syntax (primary and alternate separators, a volume separator and a set of
 * forbidden characters) and applies it to path strings. IsRooted decides whether a path starts
 * with a separator or carries a volume prefix. Combine uses that test to split off a root element,
 * splits the rest on either separator, and drops empty and "." segments. It then resolves ".."
 * against the preceding segment before joining with the primary separator. IgnoresCase,
 * AllowsRelativeRoot and TrimsTrailingSeparators are stored here but not read by these methods.
 */
using System;
using Rebex.IO;

internal class PathFormat
{
    private readonly char[] _invalidPathChars;
    private readonly char[] _directorySeparatorChars;
    private char _directorySeparator;
    private char _altDirectorySeparator;
    private char _volumeSeparator;
    private bool _ignoresCase;
    private bool _allowsRelativeRoot;
    private bool _trimsTrailingSeparators;

    public PathFormat(char directorySeparator, char altDirectorySeparator, char volumeSeparator, bool ignoresCase, bool allowsRelativeRoot, char[] invalidPathChars, bool trimsTrailingSeparators)
    {
        DirectorySeparator = directorySeparator;
        AltDirectorySeparator = altDirectorySeparator;
        VolumeSeparator = volumeSeparator;
        IgnoresCase = ignoresCase;
        AllowsRelativeRoot = allowsRelativeRoot;
        TrimsTrailingSeparators = trimsTrailingSeparators;
        _invalidPathChars = invalidPathChars;

        // Both separators go into one array so IndexOfAny, LastIndexOfAny and Split treat them
        // alike; if the two are equal the duplicate is harmless.
        _directorySeparatorChars = new char[2]
        {
            DirectorySeparator,
            AltDirectorySeparator
        };
    }

    public char DirectorySeparator
    {
        get { return _directorySeparator; }
        private set { _directorySeparator = value; }
    }

    public char AltDirectorySeparator
    {
        get { return _altDirectorySeparator; }
        private set { _altDirectorySeparator = value; }
    }

    public char VolumeSeparator
    {
        get { return _volumeSeparator; }
        private set { _volumeSeparator = value; }
    }

    public bool IgnoresCase
    {
        get { return _ignoresCase; }
        private set { _ignoresCase = value; }
    }

    public bool AllowsRelativeRoot
    {
        get { return _allowsRelativeRoot; }
        private set { _allowsRelativeRoot = value; }
    }

    public bool TrimsTrailingSeparators
    {
        get { return _trimsTrailingSeparators; }
        private set { _trimsTrailingSeparators = value; }
    }

    /// <summary>
    /// Returns the stored array itself, not a copy, so changes to it affect HasInvalidChars and
    /// Combine.
    /// </summary>
    public char[] InvalidPathChars()
    {
        return _invalidPathChars;
    }

    public bool HasInvalidChars(string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        return (path.IndexOfAny(_invalidPathChars) >= 0);
    }

    public bool IsRooted(string path)
    {
        if (path == null)
        {
            return (false);
        }
        if (path.Length == 0)
        {
            return false;
        }

        if (path[0] == DirectorySeparator || path[0] == AltDirectorySeparator)
        {
            return true;
        }

        // When the volume separator is also a directory separator, it cannot mark a volume
        // anywhere except the start, which was already handled above.
        if (VolumeSeparator == DirectorySeparator || VolumeSeparator == AltDirectorySeparator)
        {
            return false;
        }

        // The volume separator may appear anywhere, so with ':' both "C:x" and "a/b:c" count as
        // rooted.
        if (path.IndexOf(VolumeSeparator) >= 0)
        {
            return true;
        }

        return false;
    }

    public string GetFileName(string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }

        // For "a/b" this gives "b", for "abc" the whole string, and for "a/b/" (trailing
        // separator) the branch below gives ".".
        int index = path.LastIndexOfAny(_directorySeparatorChars);
        if (index < 0)
        {
            return path;
        }

        index++;
        if (index == path.Length)
        {
            return ".";
        }

        return path.Substring(index);
    }

    public string Combine(string path, string relativePath)
    {
        if (path == null)
        {
            throw new ArgumentNullException("path");
        }
        if (relativePath == null)
        {
            throw new ArgumentNullException("relativePath");
        }

        if (HasInvalidChars(path))
        {
            throw new FilesystemException(ErrorMessages2.InvalidPath, "Path contains invalid characters.");
        }
        if (HasInvalidChars(relativePath))
        {
            throw new FilesystemException(ErrorMessages2.InvalidPath, "Path contains invalid characters.");
        }

        LightList<string, ManagedArrayAllocator<string>> combinedParts = CollectionFactory.CreateList<string>(8);
        bool isRootPath;

        // A rooted relativePath discards path entirely. The text before its first separator
        // becomes the root element and the rest is treated as path. For example, "/y" gives root
        // "" and path "y", which later joins back to "/y".
        if (IsRooted(relativePath))
        {
            int i = relativePath.IndexOfAny(_directorySeparatorChars);
            // A path rooted only by its volume separator, such as "C:x", has no separator to split
            // the root from the rest, so it is rejected.
            if (i < 0)
            {
                throw new FilesystemException(ErrorMessages2.InvalidPath, "Invalid relative path.");
            }
            string rootModifier = relativePath.Substring(0, i);

            path = relativePath.Substring(i + 1);
            relativePath = null;
            combinedParts.AddItem(rootModifier);
            isRootPath = true;
        }
        else if (IsRooted(path))
        {
            int p = path.IndexOfAny(_directorySeparatorChars);
            if (p < 0)
            {
                throw new FilesystemException(ErrorMessages2.InvalidPath);
            }
            string rootModifier = path.Substring(0, p);

            path = path.Substring(p + 1);
            combinedParts.AddItem(rootModifier);
            isRootPath = true;
        }
        else
        {
            isRootPath = false;
        }

        if (path.Length > 0)
        {
            // Split keeps empty strings for doubled or trailing separators; the loop below removes
            // them.
            combinedParts.AddSegment((ByteSegment<string>)path.Split(_directorySeparatorChars));
        }
        if (relativePath != null && relativePath.Length > 0)
        {
            combinedParts.AddSegment((ByteSegment<string>)relativePath.Split(_directorySeparatorChars));
        }

        // Index 0 holds the root element when isRootPath is true, and it is skipped so that a root
        // of "" (from "/x") is not dropped as an empty segment.
        for (int i = isRootPath ? 1 : 0; i < combinedParts.Count; i++)
        {
            string element = combinedParts[i];
            if ((element != null && element.Length == 0) || element == ".")
            {
                combinedParts.RemoveAt(i);
                i--;
                continue;
            }
            if (element != "..")
            {
                continue;
            }

            // A ".." at index 0 or 1 is removed on its own. With a root at index 0, this stops the
            // path from climbing above the root.
            if (i <= 1)
            {
                combinedParts.RemoveAt(i);
                i--;
                continue;
            }

            // Removes the ".." and the segment before it, then steps back two places. For example,
            // ["", "a", "b", ".."] at i=3 becomes ["", "a"] and the loop resumes at i=2.
            combinedParts.RemoveRange(i - 1, 2);
            i -= 2;
        }

        // Everything cancelled out, for example Combine(".", "") or Combine("a", "../..").
        if (combinedParts.Count == 0)
        {
            return "";
        }
        if (combinedParts.Count == 1 && isRootPath)
        {
            // Adding an empty element makes Join emit the root followed by a separator, so [""]
            // becomes "/" and ["C:"] becomes "C:/" when '/' is the primary separator.
            combinedParts.Insert(1, "");
        }

        // Joining with the primary separator also turns any alternate separators from the inputs
        // into the primary one.
        return System.String.Join(DirectorySeparator.ToString(), combinedParts.ToArrayAndRelease());
    }

    public string NormalizeSeparators(string path)
    {
        // If both separators are the same character, the path is returned unchanged.
        if (AltDirectorySeparator != DirectorySeparator)
        {
            path = path.Replace(AltDirectorySeparator, DirectorySeparator);
        }
        return path;
    }
}
