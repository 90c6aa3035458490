/*
 * One sampled moment with its time, CPU, memory and disk figures, a category, load level and two
 * further values.
 */
using System;

namespace PcLoadNavigator
{
    public struct HistoryPoint
    {
        public DateTime Time;
        public double Cpu;
        public double Memory;
        public double Disk;
        public int Category;
        public LoadLevel Level;
        public double WriteA;
        public double WriteB;
    }
}
