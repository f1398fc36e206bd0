/*
 * Holds proxy connection settings, treats two instances as equal when all five properties match,
 * and formats them as a proxy URL string. The == and != operators route through Equals, so they
 * agree with it and with GetHashCode.
 */
namespace EvveBex.IdentityBridge.Agent.Models;

public class ProxyConfiguration
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Server { get; set; }
    public int Port { get; set; }
    public bool IsSecure { get; set; }

    public override bool Equals(object? obj)
    {
        if (obj is not ProxyConfiguration b)
            return false;

        return
            Username == b.Username &&
            Password == b.Password &&
            Server == b.Server &&
            Port == b.Port &&
            IsSecure == b.IsSecure;
    }

    public override int GetHashCode() => 
        HashCode.Combine(Username, Password, Server, Port, IsSecure);

    /// <summary>
    /// A null left side is equal only to a null right side; a null right side with a non-null left
    /// fails the type pattern in Equals and yields false.
    /// </summary>
    public static bool operator ==(ProxyConfiguration left, ProxyConfiguration right)
    {
        if (left is null)
            return right is null;
        else
            return left.Equals(right);
    }

    public static bool operator !=(ProxyConfiguration left, ProxyConfiguration right)
    {
        return !(left == right);
    }

    public string ToChiselParam()
    {
        var protocol = IsSecure ? "https" : "http";
        // The credentials are escaped, so that an at-sign, colon or slash in them stays in them.
        return $"{protocol}://{Uri.EscapeDataString(Username ?? "")}:{Uri.EscapeDataString(Password ?? "")}@{Server}:{Port}";
    }
}
