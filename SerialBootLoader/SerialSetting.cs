using System;


namespace SerialBootLoader
{
    class SerialSetting : SerialBootLoader
    {
        // PAN 1 to 65535 is sent zero-based, every 16-bit PAN id short of the broadcast 0xFFFF.
        public const int PAN_MAX = 65535;

        public String portName;

        /// <summary>
        /// Opens portName; false when it cannot be opened
        /// </summary>
        public bool Connect()
        {
            try
            {
                Open(portName);
            }
            catch (Exception e)
            {
                AppendLog("ERROR:" + e.Message + "\r\n");
                return false;
            }
            return true;
        }
    }
}
