namespace Nimbus
{
    /// <summary>
    /// Interface used to abstract the byte stream reader. This interface
    /// can be used to look for specific data in a byte stream.
    /// </summary>
    public interface IByteParser
    {
        /// <summary>
        /// Analyzes the data in the stream to see if the requested data has arrived.
        /// </summary>
        /// <param name="character"> 
        /// The next byte to analyze in a byte stream.
        /// </param>
        /// <returns> 
        /// True if the requested bytes were detected.
        /// </returns>
        bool ParseCharacter(byte character);
    }
}
