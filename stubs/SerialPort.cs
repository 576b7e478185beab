// A stand-in for a serial port with a WS8610 station on it, for running without a station.
// The port name is the path of a file that holds the station's 32 KiB memory; bytes past its
// end read as 0xFF. Behind the modem lines it acts as the station in ../shared/ws8610.md does,
// reacting to changes of DTR (the clock) and RTS (the PC's data); a line that is set is low.
namespace System.IO.Ports
{
    public class SerialPort
    {
        string path;
        byte[] memory;
        bool dtr, rts, pull, talk;
        int polls, bits, taken, address;
        byte shift;

        public SerialPort(string portName)
        {
            path = portName;
        }

        public bool IsOpen
        {
            get { return memory != null; }
        }

        // DSR answers on the first poll after the port opens and drops on the next.
        public bool DsrHolding
        {
            get { return polls++ == 0; }
        }

        // The data line is low when the PC or the station pulls it.
        public bool CtsHolding
        {
            get { return rts || pull; }
        }

        public bool DtrEnable
        {
            set
            {
                if (value == dtr)
                {
                    return;
                }
                dtr = value;
                if (dtr)
                {
                    Fall();
                }
                else if (bits < 8)
                {
                    // Rising clock: the station samples the PC's bit.
                    shift = (byte)(shift << 1 | (rts ? 0 : 1));
                }
            }
        }

        // A data change while the clock is high is a start or a stop: either begins anew.
        public bool RtsEnable
        {
            set
            {
                if (value == rts)
                {
                    return;
                }
                rts = value;
                if (!dtr)
                {
                    bits = -1;
                    taken = 0;
                    talk = false;
                    pull = false;
                }
            }
        }

        public void Open()
        {
            byte[] data = File.ReadAllBytes(path);
            memory = new byte[0x8000];
            Array.Fill(memory, (byte)0xFF);
            data.CopyTo(memory, 0);
            polls = 0;
        }

        public void Close()
        {
            memory = null;
        }

        // Falling clock: after eight bits the station takes the byte in and acknowledges it,
        // or, talking, releases the data for the PC's acknowledge; else it puts out its next bit.
        void Fall()
        {
            bits++;
            if (bits == 8 && !talk)
            {
                Take();
                pull = true;
                return;
            }
            if (bits == 8)
            {
                address = (address + 1) & 0x7FFF;
            }
            if (bits == 9)
            {
                bits = 0;
            }
            pull = talk && bits < 8 && (memory[address] << bits & 0x80) == 0;
        }

        // The first byte after a start is the mode (0xA1 talk, else listen), then the address,
        // then bytes to store.
        void Take()
        {
            if (taken == 0)
            {
                talk = shift == 0xA1;
            }
            else if (taken == 1)
            {
                address = shift << 8 & 0x7F00;
            }
            else if (taken == 2)
            {
                address |= shift;
            }
            else
            {
                // Listening: the station stores the byte and keeps its memory.
                memory[address] = shift;
                address = (address + 1) & 0x7FFF;
                File.WriteAllBytes(path, memory);
            }
            taken++;
        }
    }
}
