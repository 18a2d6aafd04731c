/*
 * Holds the name, executable and directory of a detected emulator.
 */
namespace MyTitlebar
{
    public class EmulatorInfo
    {
        public string Name;
        public string Exe;
        public string Dir;
    }
}
