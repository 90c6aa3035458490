/*
 * Six process-list orderings; Load is the enum's zero default value.
 */
namespace PcLoadNavigator
{
    // プロセス表示順
    public enum ProcSort
    {
        Load,
        Name,
        Pid,
        Cpu,
        Io,
        Memory,
    }
}
