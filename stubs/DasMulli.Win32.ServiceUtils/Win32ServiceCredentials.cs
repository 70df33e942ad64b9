// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceCredentials: the account a Windows service runs as.
using System;

namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// User name and password of the account a service runs as; the built-in accounts have no password.
    /// </summary>
    public struct Win32ServiceCredentials : IEquatable<Win32ServiceCredentials>
    {
        public string UserName { get; }

        public string Password { get; }

        public Win32ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public static Win32ServiceCredentials LocalSystem => new Win32ServiceCredentials(null, null);

        public static Win32ServiceCredentials LocalService => new Win32ServiceCredentials(@"NT AUTHORITY\LocalService", null);

        public static Win32ServiceCredentials NetworkService => new Win32ServiceCredentials(@"NT AUTHORITY\NetworkService", null);

        public bool Equals(Win32ServiceCredentials other)
            => string.Equals(UserName, other.UserName) && string.Equals(Password, other.Password);

        public override bool Equals(object obj) => obj is Win32ServiceCredentials other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(UserName, Password);

        public static bool operator ==(Win32ServiceCredentials left, Win32ServiceCredentials right) => left.Equals(right);

        public static bool operator !=(Win32ServiceCredentials left, Win32ServiceCredentials right) => !left.Equals(right);
    }
}
