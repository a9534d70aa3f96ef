namespace IxviTro
{
    public enum Crc16Mode
    {
        CcittKermit
    }

    public class Crc16
    {
        private const int ReflectedPolynomial = 0x8408;

        public Crc16(Crc16Mode mode)
        {
        }

        /// <summary>
        /// Reflected CRC-16 over every byte, starting from zero with no final XOR; an empty array
        /// gives {0, 0}.
        /// </summary>
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            int crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ ReflectedPolynomial : crc >> 1;
                }
            }
            // Low byte first.
            return new byte[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
