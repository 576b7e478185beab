using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace WS8610
{
    // The station's connection. Its memory is a serial EEPROM on a two-wire bus that is worked
    // through the serial port's modem lines: DTR is the clock, RTS the PC's data and CTS reads
    // the data line back. RS-232 inverts, so a line that is set is low.
    class WS8610Com
    {
        SerialPort port;

        public WS8610Com(string portname)
        {
            port = new SerialPort(portname);
        }

        public bool IsOpen
        {
            get { return port.IsOpen; }
        }

        public int ExtSensors
        {
            get { return DumpMemory(0x0C, 1)[0] & 0x0F; }
        }

        public void Close()
        {
            port.Close();
        }

        // Opens the port and waits for the station to raise DSR and drop it again.
        public bool Open()
        {
            try
            {
                port.Open();
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            port.DtrEnable = false;
            port.RtsEnable = false;
            if (WaitDsr(true) && WaitDsr(false))
            {
                return true;
            }
            port.Close();
            return false;
        }

        public int GetStoredHistoryCount()
        {
            return Digits(DumpMemory(0x09, 2), 0, 4);
        }

        // Sets the stored history count back to 0000, so that the station logs again.
        public bool ResetStoredHistoryCount()
        {
            Address(0x09);
            Send(0);
            Send(0);
            Stop();
            Thread.Sleep(10);
            return GetStoredHistoryCount() == 0;
        }

        public byte[] DumpMemory(short address, int count)
        {
            Address(address);
            Start();
            Send(0xA1);
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    // Acknowledge the byte before, so that the station goes on.
                    Data(false);
                    Clock(true);
                    Clock(false);
                    Data(true);
                }
                for (int bit = 0; bit < 8; bit++)
                {
                    Clock(true);
                    data[i] = (byte)(data[i] << 1 | (port.CtsHolding ? 0 : 1));
                    Clock(false);
                }
            }
            Stop();
            return data;
        }

        public HistoryRecord GetAnyHistoryRecord(int index)
        {
            int sensors = ExtSensors;
            int length = sensors == 2 ? 13 : sensors == 3 ? 15 : 10;
            byte[] b = DumpMemory((short)(100 + index * length), length);
            HistoryRecord rec = new HistoryRecord();
            rec.Datetime = new DateTime(2000 + Digits(b, 8, 2), Digits(b, 6, 2), Digits(b, 4, 2), Digits(b, 2, 2), Digits(b, 0, 2), 0);
            rec.Temp = new double[sensors + 1];
            rec.Hum = new int[sensors + 1];
            // The nibbles where each sensor's three temperature digits and two humidity
            // digits start, internal sensor first.
            int[] temps = { 10, 13, 20, 25 };
            int[] hums = { 16, 18, 23, 28 };
            for (int sensor = 0; sensor <= sensors; sensor++)
            {
                rec.Temp[sensor] = (Digits(b, temps[sensor], 3) - 300) / 10.0;
                rec.Hum[sensor] = Digits(b, hums[sensor], 2);
            }
            return rec;
        }

        // Reads count BCD digits, the lowest at the given nibble (the low nibble of a byte
        // comes first) and each higher one at the next.
        static int Digits(byte[] data, int nibble, int count)
        {
            int value = 0;
            for (int n = nibble + count - 1; n >= nibble; n--)
            {
                value = value * 10 + (data[n / 2] >> n % 2 * 4 & 0x0F);
            }
            return value;
        }

        // Polls DSR every 20 ms for up to 10 s until it reads state.
        bool WaitDsr(bool state)
        {
            for (int i = 0; i < 500; i++)
            {
                if (port.DsrHolding == state)
                {
                    return true;
                }
                Thread.Sleep(20);
            }
            return false;
        }

        // Starts a transfer and sends the station the memory address.
        void Address(short address)
        {
            Start();
            Send(0xA0);
            Send((byte)(address >> 8));
            Send((byte)address);
        }

        void Start()
        {
            Data(true);
            Clock(true);
            Data(false);
            Clock(false);
            Data(true);
        }

        void Stop()
        {
            Data(false);
            Clock(true);
            Data(true);
        }

        // Sends a byte, most significant bit first, and gives the clock pulse for the
        // station's acknowledge.
        void Send(byte value)
        {
            for (int bit = 7; bit >= 0; bit--)
            {
                Data((value >> bit & 1) == 1);
                Clock(true);
                Clock(false);
            }
            Data(true);
            Clock(true);
            Clock(false);
        }

        void Clock(bool high)
        {
            port.DtrEnable = !high;
            Wait();
        }

        void Data(bool high)
        {
            port.RtsEnable = !high;
            Wait();
        }

        // Waits about 4 us after a line change.
        static void Wait()
        {
            long end = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 250000;
            while (Stopwatch.GetTimestamp() < end)
            {
            }
        }
    }
}
