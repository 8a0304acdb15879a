/*
 * Turns fixed-size UTF-8 buffers into strings, reading each up to its first zero byte or its end.
 * For each id it keeps the last bytes seen and the string made from them, so an unchanged buffer
 * returns the same string without decoding again.
 */
using System;
using System.Text;

namespace Conversions
{
    internal unsafe sealed class StringCache
    {
        private byte[] _mirrors = Array.Empty<byte>();
        private string[] _entries = Array.Empty<string>();

        public string GetCachedString(int id,byte* source)
        {
            if (id>=this._entries.Length) 
            { 
                // Grows to id+1 or double the current length, whichever is larger: id 5 with 4
                // entries gives 8 entries and room for 8 mirrored buffers.
                var newLength = Math.Max(id+1,this._entries.Length*2);
                Array.Resize(ref this._entries,newLength);
                Array.Resize(ref this._mirrors,newLength*ViewState.BufferSize);
            }

            var current = new ReadOnlySpan<byte>(source,ViewState.BufferSize);
            var mirror = new Span<byte>(this._mirrors,id*ViewState.BufferSize,ViewState.BufferSize);
            if (this._entries[id]!=null&&mirror.SequenceEqual(current))return this._entries[id];
            
            current.CopyTo(mirror);
            int length=0;for(;length<ViewState.BufferSize&&source[length]!=0;length++);

            return this._entries[id] = Encoding.UTF8.GetString(source,length);
        }
    }
}
