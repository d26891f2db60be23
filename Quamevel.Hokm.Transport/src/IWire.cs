namespace Quamevel.Hokm.Transport;

/// <summary>
/// A connection that carries one line at a time either way.
/// </summary>
public interface IWire : IDisposable
    {
        /// <summary>Null once the far end has nothing more to say.</summary>
        Task<string?> Read();

        /// <summary>Send one line to the far end.</summary>
        void Write(string line);
    }
