/*
 * Runs the program's entry point against a temporary file that acts as the station's memory behind
 * the stub serial port, and checks what it prints to the console. Run lays out that memory and
 * runs each switch in turn on the same file, so a later switch sees what an earlier one wrote.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

public class ProgramTests
{
    // Runs the program with these arguments and returns what it prints.
    static string Start(params string[] args)
    {
        // Invariant culture fixes the printed date and decimal formats the assertions expect.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        typeof(System.IO.Ports.SerialPort).Assembly.EntryPoint.Invoke(null, new object[] { args });
        return output.ToString().Replace("\r", "");
    }

    // Writes a station memory (stored count as its two bytes, external sensors, records from
    // address 100) and runs each switch on it in turn.
    static string Run(string count, int sensors, string records, params string[] switches)
    {
        // Zero bytes up to address 100, where history records begin.
        byte[] memory = new byte[100];
        Convert.FromHexString(count).CopyTo(memory, 9);
        memory[12] = (byte)sensors;
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, memory.Concat(Convert.FromHexString(records)).ToArray());
        string output = string.Concat(switches.Select(s => Start(path, s)));
        File.Delete(path);
        return output;
    }

    [Fact]
    public void InfoShowsNewestRecord()
    {
        // Each record is ten bytes of low-nibble-first BCD; in the last, nibbles 10 to 12 read
        // 5,1,3 giving (513-300)/10 = 21.3. Three records end at 130, past the file's end, so 130
        // reads 0xFF.
        string output = Run("0300", 1, "20141312260855304581" + "25141312261055304580" + "30141312261355254580", "-i");
        Assert.Contains("External sensors found: 1\nHistCount: 3\n", output);
        Assert.Contains("Address of first 0xFF is 130, Order in history 3", output);
        Assert.Contains("Date/time of record: 12/13/2026 14:30:00\nInternal temperature: 21.3 °C\nInternal humidity: 45%\n"
            + "Sensor 1 temperature: -4.5 °C\nSensor 1 humidity: 80%\n", output);
    }

    [Theory]
    [InlineData(2, "00120101271355254580007406", "To2: 10 | Ho2: 67 | ")]
    [InlineData(3, "001201012713552545800074763055", "To2: 10 | Ho2: 67 | To3: 0.7 | Ho3: 55 | ")]
    public void LinePrintsEverySensor(int sensors, string record, string external)
    {
        Assert.Equal("Data for my PHP script | Ti: 21.3 | Hi: 45 | To1: -4.5 | Ho1: 80 | " + external + "01/01/2027 12:00:00 \n",
            Run("0100", sensors, record, "-l"));
    }

    [Theory]
    [InlineData("-i")]
    [InlineData("-l")]
    public void EmptyHistory(string sw)
    {
        Assert.EndsWith("No history recorded.\n", Run("0000", 1, "", sw));
    }

    [Fact]
    public void UsageAndErrors()
    {
        Assert.StartsWith("Utility for WS8610 meteostattion.\n", Start("-i"));
        // The missing file makes the stub's Open throw a FileNotFoundException, an IOException, so
        // Open returns false.
        Assert.Equal("Cannot connect.\n", Start(Path.Combine(Path.GetTempPath(), "missing.bin"), "-i"));
        Assert.Equal("Unknown argument!\n", Run("0000", 1, "", "-x"));
    }

    [Fact]
    public void ResetClearsStoredCount()
    {
        // The stub saves the reset's stored bytes to the file, so the following -i reads 0.
        Assert.StartsWith("Reset WS8610...\nShow WS8610 info:\nExternal sensors found: 1\nHistCount: 0\n", Run("9999", 1, "", "-r", "-i"));
    }
}
