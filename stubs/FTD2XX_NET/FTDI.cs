// Stand-in for the FTDI driver wrapper: no device is ever found.
namespace FTD2XX_NET
{
    /// <summary>
    /// An FTDI USB-serial device, opened by its index among the connected devices.
    /// </summary>
    public class FTDI
    {
        /// <summary>
        /// Result of a driver call.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
        }

        private bool isOpen;

        /// <summary>True while a device is open.</summary>
        public bool IsOpen
        {
            get { return this.isOpen; }
        }

        /// <summary>Opens the device at the index; there is no driver here, so none is found.</summary>
        public FT_STATUS OpenByIndex(uint index)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        /// <summary>Sets the baud rate of the open device.</summary>
        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return this.isOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>Sets the bit mode (mask of the pins, mode) of the open device.</summary>
        public FT_STATUS SetBitMode(byte mask, byte bitMode)
        {
            return this.isOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>Closes the device.</summary>
        public FT_STATUS Close()
        {
            if (!this.isOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            this.isOpen = false;
            return FT_STATUS.FT_OK;
        }
    }
}
