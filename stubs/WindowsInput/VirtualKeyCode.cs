// Stand-in for the WindowsInput assembly of InputSimulator, which cannot be had here.
// It holds only the type that MesClassesGeneric names; a caller casts a key code, e.g. (VirtualKeyCode)0x0D.
namespace WindowsInput.Native
{
    public enum VirtualKeyCode
    {
    }
}
