// Stand-in for the platform's provider client library, which is not shipped. This file declares
// the exception ClientApiJson throws when it cannot connect or a path is missing.
using System;

namespace Ipf;

/// <summary>
/// Raised when the provider cannot be reached or a path does not exist.
/// </summary>
public class IpfException : Exception
{
    public IpfException(string message)
        : base(message)
    {
    }

    public IpfException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
