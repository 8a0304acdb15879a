/*
 * Wraps a second native mesh type from core.dll, built from an Stl's triangles plus a fraction
 * tolerance passed to topo_stl3__new. Triangles are packed and unpacked in the same binary form as
 * NativeTopoStld. GenStl, Size, Display and ExpandToBox3d all pass the stored handle to native
 * code. This class has no lock, and only Dispose reads the disposed flag; the other members use
 * the handle as it stands.
 */
using System;
using System.IO;

namespace Hi.Geom
{
    public class NativeTopoStlfr : IDisposable, Hi.Disp.IDisplayee, IExpandToBox3d
    {
        private nint ptr;
        bool disposed;

        public NativeTopoStlfr(Stl stl, double fractionTolerance)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(mem))
                {
                    for (int i = 0; i < stl.Tris.Count; ++i)
                    {
                        stl.Tris[i].WriteBin(writer);
                    }
                }
                // fractionTolerance goes to the native constructor unchanged, together with the
                // triangle count and the packed bytes.
                ptr = NativeNew(stl.Tris.Count, mem.ToArray(), fractionTolerance);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag keeps NativeDelete to one call whether Dispose or the finalizer runs first.
            // The disposing argument is not checked.
            if (!disposed)
            {
                NativeDelete(ptr);
                ptr = IntPtr.Zero;
                disposed = true;
            }
        }

        ~NativeTopoStlfr()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "topo_stl3__new")]
        static extern nint NativeNew(int tris_size, byte[] tris, double fractionTolerance);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "topo_stl3__delete")]
        static extern void NativeDelete(nint topoStl3);

        public Stl GenStl()
        {
            // The buffer gets NativeByteSize bytes per triangle from the native side, and the
            // records are then read back into Tri3d objects in order.
            int n = Size;
            Stl stl = new Stl(n);
            byte[] bytes = new byte[Tri3d.NativeByteSize * n];
            NativeGetTris(ptr, bytes);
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

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "topo_stl3__tris_size")]
        static extern long NativeTrisSize(nint topoStl);

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "topo_stl3__get_tris")]
        static extern void NativeGetTris(nint topoStl, byte[] dst);

        public int Size
        {
            get
            {
                // The native count is a long and is narrowed to int here.
                return (int)NativeTrisSize(ptr);
            }
        }

        public nint TopoStlPtr
        {
            get
            {
                return ptr;
            }
        }

        public void Display(Hi.Disp.Bind bind)
        {
            // Rendering goes through DispUtil.Display with the raw handle instead of a native
            // entry point of this class.
            Hi.Disp.DispUtil.Display(ptr, bind);
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // As in NativeTopoStld, the native call expands a ReversedPoleBox to this mesh's
            // bounds, and dst is then expanded by that box.
            box3d_t b3d = box3d_t.ReversedPoleBox;
            NativeExpandToBox3d(ptr, ref b3d);
            b3d.ExpandToBox3d(ref dst);
        }

        [System.Runtime.InteropServices.DllImport("core.dll", EntryPoint = "topo_stl3__ExpandToBox3d")]
        static extern void NativeExpandToBox3d(nint topoStl3, ref box3d_t box);
    }
}
