/*
 * Three named subclasses of List<T>, for int, string and WindowsInput VirtualKeyCode, each adding
 * only an empty parameterless constructor.
 */
using System.Collections.Generic;
using WindowsInput;
using WindowsInput.Native;

namespace MesClassesGeneric
{
    public class dummyIntList : List<int>
    {
        public dummyIntList() : base() { }
    }
    public class dummyStringList : List<string>
    {
        public dummyStringList() : base() { }
    }
    public class dummyVkcList : List<VirtualKeyCode>
    {
        public dummyVkcList() : base() { }
    }
}
