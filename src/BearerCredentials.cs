/// <summary>
/// Returns the access token alone when no user name is given; otherwise Base64-encodes an ASCII
/// user and Bearer auth string delimited by 0x01 characters. An empty token throws.
/// </summary>
internal class BearerCredentials
{
	public static string CreateBearerCredentials(string? userName, string? password)
	{
		if (string.IsNullOrEmpty(password))
			throw new System.ArgumentException("Access token cannot be null or empty.", nameof(password));

		if (string.IsNullOrEmpty(userName))
			return password;

		string str = $"user={userName}" + "\u0001" + "auth=Bearer " + password + "\u0001" + "\u0001";
		return System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(str));
	}
}
