namespace ZalnoTia.CardReport
{
    /// <summary>Reads registers of a chip on the card's I2C bus.</summary>
    internal interface IChipPort
    {
        /// <summary>The bytes read from the chip at this address, or null where nothing answered.</summary>
        byte[] Read(byte address, byte register, int count);
    }
}
