namespace QuaraNo.Common.Exceptions;

/// <summary>
/// Work that did not end within its expiration.
/// </summary>
public class ExpirationException : Exception {
	public ExpirationException (string message) : base (message) { }
}
