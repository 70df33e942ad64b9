/*
 * Handles Argon2 settings and their PHC-style text form. Argon2Parameters is an immutable set of
 * memory size, iterations, parallelism and variant, compared by value. Argon2Encoding splits an
 * encoded string on '$', checks the variant name and optional version, and parses the m, t and p
 * fields, which must appear in that order. It also restores Base64 padding before decoding the
 * salt and the hash. Argon2Encoder writes the same layout, always with version 19 and with the
 * padding stripped, so its output decodes back through DecodeHash.
 */
using System;
using System.Globalization;

internal class Argon2Parameters : IEquatable<Argon2Parameters> {
    public Argon2Parameters(Argon2Type variant, int memorySizeInKB, int iterations, int degreeOfParallelism) { 
        this.MemorySizeInKB = memorySizeInKB;
        this.Iterations = iterations;
        this.DegreeOfParallelism = degreeOfParallelism;
        this.Variant = variant;
    }

    public int MemorySizeInKB { get; private set; }
    public int Iterations { get; private set; }
    public int DegreeOfParallelism { get; private set; }
    public Argon2Type Variant {get;private set;}
    public string VariantName {
        get {
            switch (Variant)
            {
                case Argon2Type.D:
                    return Argon2Encoding.Argon2dName;
                case Argon2Type.I:
                    return Argon2Encoding.Argon2iName;
                case Argon2Type.ID:
                    return Argon2Encoding.Argon2idName;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// All four properties take part, the same ones GetHashCode combines, so equal instances hash
    /// alike.
    /// </summary>
    public bool Equals(Argon2Parameters other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        return this.MemorySizeInKB == other.MemorySizeInKB
                 && this.Iterations == other.Iterations
                 && this.DegreeOfParallelism == other.DegreeOfParallelism
                 && this.Variant == other.Variant;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact-type check means an instance of a subclass never equals a base instance.
        if (obj.GetType() != GetType()) return false;
        return Equals((Argon2Parameters)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Each step multiplies by 397 and XORs in the next field. unchecked lets overflow wrap
            // instead of throwing.
            var hashCode = MemorySizeInKB;
            hashCode = (hashCode * 397) ^ Iterations;
            hashCode = (hashCode * 397) ^ DegreeOfParallelism;
            hashCode = (hashCode * 397) ^ (int)Variant;
            return hashCode;
        }
    }

    public override string ToString()
    {
        return string.Format("Type: {0}, Iterations: {1}, DegreeOfParallelism: {2}, MemorySizeInKB: {3}", 
            Variant, Iterations, DegreeOfParallelism, MemorySizeInKB);
    }
}

internal static class Argon2Encoding
{
    public const string InvalidFormatMessage = "Invalid encoded hash format.";
    public const string UnknownVariantMessage = "Invalid encoded hash format. Unknown Argon2 variant: '{0}'";
    public const string ParseFailedMessage = "Invalid encoded hash format. Could not parse '{0}'. Found '{1}'.";
    public const string UnsupportedVersionMessage = "Invalid encoded hash format. The Argon2 version '{0}' is not supported.";
    public const string InvalidParameterCountMessage = "Invalid encoded hash format. Invalid number of argon parameters. Expected 'm=<number>,t=<number>,p=<number>'. Found {0}.";
    public static readonly char[] Delimiters = new [] {'$'};

    public const string VersionPrefix = "v=";
    public const string MemoryPrefix = "m=";
    public const string IterationsPrefix = "t=";
    public const string ParallelismPrefix = "p=";

    public const string Argon2dName = "argon2d";
    public const string Argon2iName = "argon2i";
    public const string Argon2idName = "argon2id";

    // PHC File Format: $argon2<T>[$v=<num>]$m=<num>,t=<num>,p=<num>$<bin>$<bin> 
    public static Argon2Parameters DecodeHash(string encodedPasswordHash, out byte[] salt, out byte[] hash)
    {
        // Null or empty input fails before splitting.
        if (string.IsNullOrEmpty(encodedPasswordHash))
            throw new ArgumentException(Argon2Encoding.InvalidFormatMessage, "encodedPasswordHash");

        // RemoveEmptyEntries drops the empty piece before the leading '$'. So
        // "$argon2id$v=19$m=65536,t=2,p=1$salt$hash" gives 5 items, and the same string without
        // the version part gives 4.
        var items = encodedPasswordHash.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
        if (items.Length < 4)
            throw new ArgumentException(Argon2Encoding.InvalidFormatMessage, "encodedPasswordHash");

        var argon2Type = ParseArgon2HashType(items[0]);

        var index = 1;
        // Only an exact count of 5 makes the second field a version. With 4 fields the parameters
        // follow the variant directly.
        if (items.Length == 5) {
            ParseVersion(items[1]);
            index = 2;
        }
        
        var parameters = ParseArgon2Parameters(items[index], argon2Type);
        ++index;
        
        // Length & 3 is the length modulo 4, and the missing '=' signs are added back. Example: a
        // 22-character salt gives c = 2, so "==" is appended for 24 characters.
        var c = items[index].Length & 3;
        var saltStr = c > 0 ? (string)items[index] + new string('=', 4 - c) : items[index];
        
        ++index;
        c = items[index].Length & 3;
        var hashStr = c > 0 ? (string)items[index] + new string('=', 4 - c) : items[index];
        
        // Convert.FromBase64String throws FormatException if a padded field is still not valid
        // Base64.
        salt = Convert.FromBase64String(saltStr);
        hash = Convert.FromBase64String(hashStr);

        return parameters;
    }

    //  m=65536,t=2,p=1
    private static Argon2Parameters ParseArgon2Parameters(string encodedParameters, Argon2Type type)
    {
        // The exact count is checked first, then each position is checked for its own prefix. So
        // "t=2,m=65536,p=1" fails on the first piece.
        var pieces = encodedParameters.Split(new[] { ',' });
        if (pieces.Length != 3)
            throw new ArgumentException(string.Format(Argon2Encoding.InvalidParameterCountMessage, encodedParameters), "encodedPasswordHash");

        var memorySizeInBytes = ParseIntVariable(pieces[0], Argon2Encoding.MemoryPrefix);
        var iterations = ParseIntVariable(pieces[1], Argon2Encoding.IterationsPrefix);
        var degreeOfParallelism = ParseIntVariable(pieces[2], Argon2Encoding.ParallelismPrefix);

        return new Argon2Parameters(type, memorySizeInBytes, iterations, degreeOfParallelism);
    }

    private static uint ParseVersion(string encodedVersion)
    {
        var version = (uint)ParseIntVariable(encodedVersion, Argon2Encoding.VersionPrefix);
        // 19 is the only version accepted. Any other number throws.
        if (version != 19)
            throw new ArgumentException(string.Format(UnsupportedVersionMessage, version), "encodedPasswordHash");
        
        return version;
    }

    private static int ParseIntVariable(string encodedVariable, string variablePrefix)
    {
        // Every field must start with its expected prefix, for example "m=" for memory, before its
        // number is read.
        if (string.IsNullOrEmpty(encodedVariable)
                || !encodedVariable.StartsWith(variablePrefix))
            throw new ArgumentException(string.Format(ParseFailedMessage, variablePrefix, encodedVariable), "encodedPasswordHash");

        int result;
        // NumberStyles.None allows digits only. "m=-1", "m= 5" and values above int.MaxValue all
        // fail.
        if (!IntegerParser.TryParseInt(encodedVariable.Substring(variablePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out result))
            throw new ArgumentException(string.Format(ParseFailedMessage, variablePrefix, encodedVariable), "encodedPasswordHash");

        return result;
    }

    //Parses string as an argon2 flavour.
    private static Argon2Type ParseArgon2HashType(string value)
    {
        // The comparison is exact and case-sensitive, so "Argon2id" is rejected.
        if (value == Argon2Encoding.Argon2iName)
            return Argon2Type.I;

        if (value == Argon2Encoding.Argon2dName)
            return Argon2Type.D;

        if (value == Argon2Encoding.Argon2idName)
            return Argon2Type.ID;

        throw new ArgumentException(string.Format(UnknownVariantMessage, value), "encodedPasswordHash");
    }

    private static class IntegerParser
    {
        public static bool TryParseInt(string value, NumberStyles styles, CultureInfo culture, out int result)
        {
            return int.TryParse(value, styles, culture, out result);
        }
    }
}

internal static class Argon2Encoder
{
    /// <summary>
    /// The version is always written as 19, so strings from this encoder always split into 5 fields
    /// when decoded.
    /// </summary>
    public const string HashFormat = "${0}$v=19$m={1},t={2},p={3}${4}${5}";
    static readonly char[] Base64Pad = new []{'='};
    public static string EncodeHash(this Span<byte> hash, Argon2Parameters parameters, Span<byte> salt)
    {
        // Trim strips the '=' padding. Base64 output never starts with '=', so only the trailing
        // padding goes.
        var saltBase64 = Convert.ToBase64String(salt, Base64FormattingOptions.None).Trim(Base64Pad);
        var hashBase64 = Convert.ToBase64String(hash, Base64FormattingOptions.None).Trim(Base64Pad);

        // Arguments 4 and 5 are salt then hash, so the fourth '$' field holds saltBase64.
        // DecodeHash reads that same fourth field as the salt.
        return string.Format(HashFormat,
                    parameters.VariantName, 
                    parameters.MemorySizeInKB, 
                    parameters.Iterations,
                    parameters.DegreeOfParallelism,
                    saltBase64, hashBase64);
    }
}
