// Stand-in for Il2CppInterop's Il2CppObjectBase, the base of every wrapped il2cpp object. The mod
// compares objects by Pointer, so each object gets a pointer of its own.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        public Il2CppObjectBase()
        {
            Pointer = new IntPtr(++lastPointer);
        }

        public IntPtr Pointer { get; private set; }

        /// <summary>
        /// A field-by-field copy under a pointer of its own, for Object.Instantiate.
        /// </summary>
        protected Il2CppObjectBase CopyWithNewPointer()
        {
            Il2CppObjectBase copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = new IntPtr(++lastPointer);
            return copy;
        }
    }
}
