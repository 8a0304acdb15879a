/*
 * Keeps the GL context locked from construction until Dispose and hands the handle from
 * LockGlContext back to UnlockGlContext. The finalizer unlocks it if Dispose is never called, and
 * _disposed prevents a second unlock.
 */
using System;

namespace Conversions
{
    internal class GlContextLock: IDisposable
    {
        private bool _disposed;
        private nint ContextHandle {get; set;}

        public GlContextLock()
        {
            this.ContextHandle=Hi.Disp.DispEngine.LockGlContext();
        }

        protected virtual void Release(bool disposing)
        {
            if(!this._disposed)
            {
                Hi.Disp.DispEngine.UnlockGlContext(this.ContextHandle);
                this._disposed=true;
            }
        }

        ~GlContextLock()
        {
            Release(false);
        }

        public void Dispose()
        {
            Release(true);
            GC.SuppressFinalize(this);
        }
    }
}
