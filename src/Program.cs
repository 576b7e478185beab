/*
 * Command-line utility that opens a WS8610 weather station on the given serial port, picks a
 * history record length from the number of external sensors, then runs one of three actions: reset
 * the stored history count, print device info with the newest record, or print the newest record
 * as one pipe-separated line. Both reading actions find the newest record by scanning memory from
 * address 100 in record-sized steps for a slot whose first byte is 0xFF. The port is closed in a
 * finally block whenever it reports open.
 */
using System;

namespace WS8610
{
    class Program
    {
        static void Main(string[] args)
        {
            // Exactly two arguments are required, the port name and one action flag; any other
            // count prints usage and exits before the port is touched.
            if (args.Length != 2)
            {
                Console.WriteLine("Utility for WS8610 meteostattion.");
                Console.WriteLine("Useage: ws8610util.exe comport argument");
                Console.WriteLine(" -i .. show info");
                Console.WriteLine(" -l .. print to screen for my PHP script");
                Console.WriteLine(" -r .. reset if history logging stopped");
                Console.WriteLine("Example: ws8610util.exe com1 -i");
                return;
            }
            string portname = args[0];

            WS8610Com hwws = new WS8610Com(portname);

            try
            {
                if (!hwws.Open())
                {
                    Console.WriteLine("Cannot connect.");
                    return;
                }
                int sensors = hwws.ExtSensors;
                short histRecLen;

                // Record length in bytes grows with the external sensor count: 2 sensors give 13,
                // 3 give 15, and any other count, including 0 or 1, falls back to 10.
                switch (sensors)
                {
                    case 2:
                        histRecLen = 13;
                        break;
                    case 3:
                        histRecLen = 15;
                        break;
                    default:
                        histRecLen = 10;
                        break;
                }

                switch (args[1])
                {
                    case "-r":
                        Console.WriteLine("Reset WS8610...");
                        if (!hwws.ResetStoredHistoryCount()) Console.WriteLine("Cannot reset.");
                        break;
                    case "-i":
                        Console.WriteLine("Show WS8610 info:");
                        Console.WriteLine("External sensors found: " + sensors);
                        Console.WriteLine("HistCount: " + hwws.GetStoredHistoryCount());

                        // Each DumpMemory call reads one byte, and only element 0 of the returned
                        // array is printed, so the first eight bytes take eight calls.
                        Console.Write("First 8 bytes: " + hwws.DumpMemory(0, 1)[0] + " ");
                        for (int i = 1; i < 8; i++)
                        {
                            Console.Write(hwws.DumpMemory((short)i, 1)[0] + " ");
                        }
                        Console.WriteLine(" ");
                        short address;
                        bool found = false;
                        address = 100;
                        // The loop adds histRecLen even after the match, so the subtraction below
                        // steps back onto the slot that starts with 0xFF; with length 10 and 0xFF
                        // at 130, the loop ends at 140 and is corrected to 130.
                        while (address < 0x7fff && !found)
                        {
                            if (hwws.DumpMemory(address, 1)[0] == 0xff) found = true;
                            address += histRecLen;
                        }
                        address -= histRecLen;
                        // (address - 100) / histRecLen counts the records stored before the 0xFF
                        // slot; address 130 with length 10 gives 3.
                        Console.WriteLine("Address of first 0xFF is " + address + ", Order in history " + (address - 100) / histRecLen + ", and last hist data are: ");
                        Console.Write((address - histRecLen) + ": "); 
                        // The range is inclusive, so it prints the whole previous record plus the
                        // first byte of the 0xFF slot.
                        for (int i = address - histRecLen; i <= address; i++)
                        {
                            Console.Write(hwws.DumpMemory((short)i, 1)[0] + " ");
                        }
                        Console.WriteLine(" ");
                        // A count of zero means the very first slot already starts with 0xFF,
                        // leaving no record to decode.
                        if ((address - 100) / histRecLen > 0)
                        {
                            // Record indexes are zero-based, so the newest record is count minus
                            // one; a count of 3 requests record 2.
                            HistoryRecord rec = hwws.GetAnyHistoryRecord((address - 100) / histRecLen - 1);
                            Console.WriteLine("Date/time of record: " + rec.Datetime);
                            Console.WriteLine("Internal temperature: " + rec.Temp[0] + " °C");
                            Console.WriteLine("Internal humidity: " + rec.Hum[0] + "%");
                            // Index 0 of Temp and Hum holds the internal reading, and external
                            // sensors occupy indexes 1 through ExtSensors.
                            for (int sensor = 1; sensor <= hwws.ExtSensors; sensor++)
                            {
                                Console.WriteLine("Sensor " + sensor + " temperature: " + rec.Temp[sensor] + " °C");
                                Console.WriteLine("Sensor " + sensor + " humidity: " + rec.Hum[sensor] + "%");
                            }
                        }
                        else
                        {
                            Console.WriteLine("No history recorded.");
                        }
                        break;
                    case "-l":
                        // This repeats the scan from the -i case because address and found are
                        // declared there and only reassigned here.
                        found = false;
                        address = 100;
                        while (address < 0x7fff && !found)
                        {
                            if (hwws.DumpMemory(address, 1)[0] == 0xff) found = true;
                            address += histRecLen;
                        }

                        address -= histRecLen;
                        if ((address - 100) / histRecLen > 0)
                        {
                            HistoryRecord rec = hwws.GetAnyHistoryRecord((address - 100) / histRecLen - 1);
                            // Output is a single line of label and value pairs separated by " | "
                            // and ending with the record timestamp.
                            Console.Write("Data for my PHP script | ");
                            Console.Write("Ti: " + rec.Temp[0] + " | ");
                            Console.Write("Hi: " + rec.Hum[0] + " | ");
                            for (int sensor = 1; sensor <= hwws.ExtSensors; sensor++)
                            {
                                Console.Write("To" + sensor + ": " + rec.Temp[sensor] + " | ");
                                Console.Write("Ho" + sensor + ": " + rec.Hum[sensor] + " | ");
                            }
                            Console.Write(rec.Datetime);
                            Console.WriteLine(" ");
                        }
                        else
                        {
                            Console.WriteLine("No history recorded.");
                        } 
                        break;
                    default:
                        Console.WriteLine("Unknown argument!");
                        break;
                }
            }
            finally
            {
                // Close runs only when the port is open, which also covers exceptions and the
                // early return after a failed Open.
                if (hwws.IsOpen)
                {
                    hwws.Close();
                }
            }
        }
    }
}
