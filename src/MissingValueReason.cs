/// <summary>
/// Why an expected optional value is missing.
/// </summary>
internal enum MissingValueReason
{
    NotAvailable = 0,
}
