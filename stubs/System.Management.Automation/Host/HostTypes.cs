// Stands in for the value types of System.Management.Automation.Host (PowerShell) that the members of
// PSHostUserInterface and PSHostRawUserInterface take and return. A host without a console (the
// portal's) only passes them on; Size is the one it builds.
namespace System.Management.Automation.Host
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    public struct Coordinates
    {
    }

    public struct Rectangle
    {
    }

    public struct BufferCell
    {
    }

    public struct KeyInfo
    {
    }

    [Flags]
    public enum ReadKeyOptions
    {
        AllowCtrlC = 1,
        NoEcho = 2,
        IncludeKeyDown = 4,
        IncludeKeyUp = 8
    }

    public class FieldDescription
    {
    }

    public class ChoiceDescription
    {
    }
}
