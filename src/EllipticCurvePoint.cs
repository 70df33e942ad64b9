using System;

/// <summary>
/// Represents a point on an elliptic curve given by its X and Y coordinates.
/// </summary>
internal struct EllipticCurvePoint : IEquatable<EllipticCurvePoint> {

    /// <summary>
    /// Gets the flag that is set when the point is created from its coordinates.
    /// </summary>
    public bool IsCompressed { readonly get => isCompressed; private set => isCompressed = value; }
    private bool isCompressed;

    /// <summary>
    /// Gets the marker byte of the uncompressed point format.
    /// </summary>
    public byte UncompressedMarker { get => 4; }

    /// <summary>
    /// Gets the X coordinate.
    /// </summary>
    public ByteSegment<byte> XCoordinate { readonly get => xCoordinate; private set => xCoordinate = value; }
    private ByteSegment<byte> xCoordinate;

    /// <summary>
    /// Gets the Y coordinate.
    /// </summary>
    public ByteSegment<byte> YCoordinate { readonly get => yCoordinate; private set => yCoordinate = value; }
    private ByteSegment<byte> yCoordinate;

    /// <summary>
    /// Initializes a new instance of the <see cref="EllipticCurvePoint" /> struct.
    /// </summary>
    /// <param name="x">
    /// X coordinate.
    /// </param>
    /// <param name="y">
    /// Y coordinate.
    /// </param>
    public EllipticCurvePoint(ByteSegment<byte> x, ByteSegment<byte> y) {
        // The struct is zeroed first so that the property setters can run inside the constructor.
        this = default(EllipticCurvePoint);
        // An empty but non-null segment is allowed; only null is rejected.
        if (x.IsNull) {
            throw new ArgumentNullException("x");
        }
        if (y.IsNull) {
            throw new ArgumentNullException("y");
        }
        XCoordinate = x;
        YCoordinate = y;
        // IsCompressed is true for every point built by this constructor, while a default struct
        // has it false, so a default point never equals a constructed one.
        IsCompressed = true;
    }

    /// <summary>
    /// Tests for equality, based on comparison of all relevant members.
    /// </summary>
    public bool Equals(EllipticCurvePoint other) {
        // The flag is checked first, so a default point and a constructed point with equal
        // coordinates still differ.
        if (IsCompressed != other.IsCompressed) {
            return false;
        }
        if (!XCoordinate.Equals(other.XCoordinate)) {
            return false;
        }
        return YCoordinate.Equals(other.YCoordinate);
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object" /> is equal to this instance.
    /// </summary>
    /// <param name="obj">The object to compare with this instance.</param>
    public override bool Equals(object obj) {
        if (obj == null) {
            return false;
        }
        if (obj is EllipticCurvePoint) {
            return Equals((EllipticCurvePoint)obj);
        }
        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode() => (IsCompressed.GetHashCode() * 397 ^ XCoordinate.GetHashCode()) * 397 ^ YCoordinate.GetHashCode();
}
