/// <summary>
/// A validity flag with an error message that converts to and from bool; a bool converted in always
/// carries an empty message.
/// </summary>
struct ValidationResult3
{
	public bool IsValid;
	public string ErrorMessage;

	public static implicit operator ValidationResult3 (bool result)
	{
		var validationResult = default (ValidationResult3);
		validationResult.IsValid = result;
		validationResult.ErrorMessage = string.Empty;
		return validationResult;
	}

	public static implicit operator bool (ValidationResult3 pathCheckResult)
	{
		return pathCheckResult.IsValid;
	}
}
