using System;

namespace WS8610
{
    // One history record. Index 0 holds the internal sensor, 1 to ExtSensors the external ones.
    class HistoryRecord
    {
        public DateTime Datetime;
        public double[] Temp;
        public int[] Hum;
    }
}
