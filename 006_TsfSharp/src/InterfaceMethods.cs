/*
 * Each wrapper reads the function pointer at a fixed vtable slot through this[n] and calls it as
 * an unmanaged stdcall function, with NativePointer first and the address of a local as the out
 * argument. It turns the returned int into a Result and calls CheckError, which raises an
 * exception on a failing HRESULT before the local is returned. Interface pointers that come back
 * are wrapped by ITfContext's explicit IntPtr operator, which gives null for zero. Handles,
 * strings and icons come back as raw IntPtr values.
 */
namespace TsfSharp
{
    using System;
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;

    // The native methods the wrappers call, each through its slot in the interface's vtable (IUnknown
    // takes slots 0 to 2, an interface's own methods follow in their declared order).

    public partial class ITfRange
    {
        /// <summary>
        /// Slot 24 is the 22nd slot after IUnknown's three (24 - 3 = 21, counting from 0).
        /// </summary>
        public unsafe ITfContext GetContext()
        {
            // Starts at zero, so a call that succeeds without writing a pointer yields null
            // through the cast below.
            IntPtr context = IntPtr.Zero;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[24])(NativePointer, &context);
            // This throws before the cast, so the pointer from a failing call is never wrapped.
            result.CheckError();
            return (ITfContext)context;
        }
    }

    public partial class ITfReadOnlyProperty
    {
        /// <summary>
        /// Declared new, this hides object.GetType only where the static type is
        /// ITfReadOnlyProperty. Through an object reference, GetType still returns the runtime
        /// Type, not the native GUID.
        /// </summary>
        public new unsafe Guid GetType()
        {
            Guid guid;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[3])(NativePointer, &guid);
            result.CheckError();
            return guid;
        }

        /// <summary>
        /// The same method sits at slot 6 here but at slot 24 on ITfRange: each index belongs to
        /// its own interface's layout, so numbers can't be copied between classes.
        /// </summary>
        public unsafe ITfContext GetContext()
        {
            IntPtr context = IntPtr.Zero;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[6])(NativePointer, &context);
            result.CheckError();
            return (ITfContext)context;
        }
    }

    public partial class ITfReadingInformationUIElement
    {
        public unsafe ITfContext GetContext()
        {
            IntPtr context = IntPtr.Zero;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[8])(NativePointer, &context);
            result.CheckError();
            return (ITfContext)context;
        }
    }

    public partial class ITfLangBarItem
    {
        public unsafe TfLangbariteminfo GetInfo()
        {
            TfLangbariteminfo info;
            // The native side fills the struct in place, and it is then returned by value as a
            // copy.
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[3])(NativePointer, &info);
            result.CheckError();
            return info;
        }

        public unsafe int GetStatus()
        {
            int status;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[4])(NativePointer, &status);
            result.CheckError();
            return status;
        }

        /// <summary>
        /// The raw pointer is passed through unchanged; reading and freeing the string it points to
        /// is left to the caller.
        /// </summary>
        public unsafe IntPtr GetTooltipString()
        {
            IntPtr tooltip;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[6])(NativePointer, &tooltip);
            result.CheckError();
            return tooltip;
        }
    }

    public partial class ITfLangBarItemBalloon
    {
        public unsafe TfLbballooninfo GetBalloonInfo()
        {
            TfLbballooninfo info;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[9])(NativePointer, &info);
            result.CheckError();
            return info;
        }
    }

    public partial class ITfLangBarItemButton
    {
        public unsafe IntPtr GetIcon()
        {
            IntPtr icon;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[10])(NativePointer, &icon);
            result.CheckError();
            return icon;
        }

        /// <summary>
        /// This GetText uses slot 11, while ITfLangBarItemBitmapButton's GetText uses slot 12,
        /// because each interface adds its own methods before it.
        /// </summary>
        public unsafe IntPtr GetText()
        {
            IntPtr text;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[11])(NativePointer, &text);
            result.CheckError();
            return text;
        }
    }

    public partial class ITfLangBarItemBitmapButton
    {
        public unsafe IntPtr GetText()
        {
            IntPtr text;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[12])(NativePointer, &text);
            result.CheckError();
            return text;
        }
    }

    public partial class ITfLangBarItemMgr
    {
        public unsafe uint GetItemNum()
        {
            uint count;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[11])(NativePointer, &count);
            result.CheckError();
            // The count is returned as reported; once CheckError has passed, 0 means the manager
            // reports no items.
            return count;
        }
    }

    public partial class ITfLangBarMgr
    {
        public unsafe int GetShowFloatingStatus()
        {
            int status;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[11])(NativePointer, &status);
            result.CheckError();
            return status;
        }
    }

    public partial class ITfPropertyStore
    {
        /// <summary>
        /// Like ITfReadOnlyProperty.GetType, this hides object.GetType only for references typed as
        /// ITfPropertyStore.
        /// </summary>
        public new unsafe Guid GetType()
        {
            Guid guid;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[3])(NativePointer, &guid);
            result.CheckError();
            return guid;
        }

        public unsafe int GetDataType()
        {
            int dataType;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[4])(NativePointer, &dataType);
            result.CheckError();
            return dataType;
        }

        /// <summary>
        /// The Variant is copied out by value; nothing here releases what it may refer to.
        /// </summary>
        public unsafe Variant GetData()
        {
            Variant data;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[5])(NativePointer, &data);
            result.CheckError();
            return data;
        }

        /// <summary>
        /// Slot 10 holds the class id, five slots past GetData at 5.
        /// </summary>
        public unsafe Guid GetPropertyRangeCreator()
        {
            Guid clsid;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[10])(NativePointer, &clsid);
            result.CheckError();
            return clsid;
        }
    }

    public partial class ITfReverseConversionList
    {
        public unsafe uint GetLength()
        {
            uint length;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[3])(NativePointer, &length);
            result.CheckError();
            return length;
        }
    }

    public partial class ITfSystemDeviceTypeLangBarItem
    {
        /// <summary>
        /// Unlike the getters, the flags go in by value, so the function pointer type takes an int
        /// rather than a void* and needs no local.
        /// </summary>
        public unsafe void SetIconMode(int flags)
        {
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, int, int>)this[3])(NativePointer, flags);
            result.CheckError();
        }

        public unsafe int GetIconMode()
        {
            int flags;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[4])(NativePointer, &flags);
            result.CheckError();
            return flags;
        }
    }

    public partial class ISynchronizeHandle
    {
        /// <summary>
        /// The handle is returned raw; nothing here wraps it or closes it.
        /// </summary>
        public unsafe IntPtr GetHandle()
        {
            IntPtr handle;
            Result result = ((delegate* unmanaged[Stdcall]<IntPtr, void*, int>)this[3])(NativePointer, &handle);
            result.CheckError();
            return handle;
        }
    }
}
