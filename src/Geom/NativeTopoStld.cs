/*
 * Wraps a native triangle-mesh object held by core.dll. The constructor packs an Stl's triangles
 * into a byte buffer and passes it to the native constructor, and every later member hands the
 * returned handle back to native code. GenStl goes the other way: it copies the native triangles
 * into a byte array and parses them into a new Stl. Size, GenStl, Display, DisplaySharpEdges and
 * ExpandToBox3d take one lock and return early once Dispose or the finalizer has released the
 * handle. CosRoundAngle passes straight through to the native getter and setter.
 */
using System;
using System.IO;

namespace Hi.Geom
{
    public class NativeTopoStld : IDisposable, Hi.Disp.IDisplayee, IExpandToBox3d
    {
        /// <summary>
        /// Handle returned by NativeCtor; it is set to zero once the native object is freed.
        /// </summary>
        nint ptr;
        bool disposed;
        /// <summary>
        /// Guards ptr and disposed so that release and the guarded native calls never overlap.
        /// </summary>
        readonly object syncRoot = new object();

        public NativeTopoStld(Stl stl)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                // Disposing the writer flushes and closes the stream, but MemoryStream.ToArray
                // still returns the contents of a closed stream, so the buffer passed below is
                // complete.
                using (BinaryWriter writer = new BinaryWriter(mem))
                {
                    for (int i = 0; i < stl.Tris.Count; ++i)
                    {
                        stl.Tris[i].WriteBin(writer);
                    }
                }
                // The triangle count goes with the raw bytes so the native side knows how many
                // Tri3d binary records to read.
                ptr = NativeCtor(stl.Tris.Count, mem.ToArray());
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The lock and flag make NativeDtor run once even if two threads dispose together. The
            // disposing argument is not checked, so the finalizer path also frees the native
            // object.
            lock (syncRoot)
            {
                if (!disposed)
                {
                    NativeDtor(ptr);
                    ptr = IntPtr.Zero;
                    disposed = true;
                }
            }
        }

        ~NativeTopoStld()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public double CosRoundAngle
        {
            get
            {
                return NativeGetRoundCos(ptr);
            }
            set
            {
                NativeSetRoundCos(ptr, value);
            }
        }

        public Stl GenStl()
        {
            int n = -1;
            byte[] bytes = null;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return null;
                }
                // Size takes syncRoot again, which does not block because Monitor locks are
                // reentrant on one thread. The buffer holds NativeByteSize bytes per triangle, so
                // 4 triangles need 4 × NativeByteSize bytes.
                n = Size;
                bytes = new byte[Tri3d.NativeByteSize * n];
                NativeGetTris(ptr, bytes);
            }
            // Parsing runs outside the lock on the copied bytes, so a Dispose at this point cannot
            // affect it.
            Stl stl = new Stl(n);
            using (MemoryStream mem = new MemoryStream(bytes))
            {
                using (BinaryReader reader = new BinaryReader(mem))
                {
                    for (int i = 0; i < n; ++i)
                    {
                        stl.Tris.Add(new Tri3d(reader));
                    } // for
                }
            }
            return stl;
        }

        public int Size
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        // -1 marks a disposed object, so no call is made through a freed handle.
                        return -1;
                    }
                    return NativeCount(ptr);
                }
            }
        }

        /// <summary>
        /// Raw handle for other native calls, read without the lock; it reads zero after Dispose.
        /// </summary>
        public nint TopoStlPtr
        {
            get
            {
                return ptr;
            }
        }

        public unsafe void Display(Hi.Disp.Bind bind)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                // bind.bind is the native bind_t pointer carried by the Bind wrapper.
                NativeRender(ptr, bind.bind);
            }
        }

        public unsafe void DisplaySharpEdges(Hi.Disp.Bind bind)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                NativeRenderEdges(ptr, bind.bind);
            }
        }

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl_Ctor")]
        static extern nint NativeCtor(int tris_size, byte[] tris);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl_Dtor")]
        static extern void NativeDtor(nint topoStl);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl_Count")]
        static extern int NativeCount(nint topoStl);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl_GetTris")]
        static extern void NativeGetTris(nint topoStl, byte[] dst);

        public void ExpandToBox3d(ref box3d_t dst)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // Start from ReversedPoleBox so the native call fills in this mesh's bounds alone,
                // then expand dst by them.
                box3d_t b3d = box3d_t.ReversedPoleBox;
                NativeExpandToBox3d(ptr, ref b3d);
                b3d.ExpandToBox3d(ref dst);
            }
        }

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl__ExpandToBox3d")]
        static extern void NativeExpandToBox3d(nint topoStl, ref box3d_t box);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl__Render")]
        unsafe static extern void NativeRender(nint topoStl, Hi.Native.bind_t* bind);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl__RenderEdges")]
        unsafe static extern void NativeRenderEdges(nint topoStl, Hi.Native.bind_t* bind);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl__set_round_cos")]
        static extern void NativeSetRoundCos(nint topoStl, double round_cos);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "NativeTopoStl__get_round_cos")]
        static extern double NativeGetRoundCos(nint topoStl);
    }
}
