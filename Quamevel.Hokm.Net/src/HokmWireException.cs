using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>Thrown when a message is not a value this socket can use.</summary>
public sealed class HokmWireException : Exception
{
    /// <summary>
    /// The message is handed on to Exception as it stands.
    /// </summary>
    public HokmWireException(string message) : base(message) { }
}
