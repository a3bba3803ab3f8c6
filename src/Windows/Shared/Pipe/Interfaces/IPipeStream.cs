/*
 * Pipe stream with offset-and-length reads and writes, plus an Impersonate call taking an
 * ImpersonateScope callback.
 */
using System;

namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void ImpersonateScope();

    public interface IPipeStream : IDisposable
    {
        void Impersonate(ImpersonateScope scope);
        void Write(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
    }
}
