/// <summary>
/// Validator that accepts every combination it is asked about.
/// </summary>
internal class PermissiveValidator : Reserved {
    /// <summary>
    /// Each overload returns true whatever it is given, so any state pair, certificate pair or
    /// message passes.
    /// </summary>
    public bool IsValid(StateId first, StateId second, HandshakeType2 messageType) => true;
    public bool IsValid(Certificate2 first, Certificate2 second, HandshakeType2 messageType) => true;
    public bool IsValid(Certificate2 first, Certificate2 second, HandshakeMessage3 message) => true;
}
