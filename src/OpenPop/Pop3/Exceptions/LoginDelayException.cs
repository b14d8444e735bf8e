using System;

namespace OpenPop.Pop3.Exceptions
{
  /// <summary>
  /// Exception for when a login attempt fails because the POP3 server thinks the client is requesting
  /// power from the POP3 server too often.
  /// </summary>
  public class LoginDelayException : PopClientException
  {
    /// <summary>
    /// Constructs a new LoginDelayException with an custom error message and an inner exception.
    /// </summary>
    /// <param name="innerException">Inner exception</param>
    public LoginDelayException(PopServerException innerException)
      : base("Login denied because of recent connection to this maildrop. Increase time between connections.", innerException)
    {}
  }
}
