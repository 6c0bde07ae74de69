namespace YearlyTimerSetup
{
    /// <summary>
    /// CRC-8 of a packet: polynomial 0x07, initial value 0, no reflection, no final xor
    /// </summary>
    public static class CRC8
    {
        public static byte ComputeChecksum(byte[] bytes)
        {
            byte crc = 0;
            foreach (byte b in bytes)
            {
                // Fold the next byte into the register, then shift it through eight rounds of
                // polynomial 0x07.
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
                }
            }
            return crc;
        }
    }
}
