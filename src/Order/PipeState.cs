/*
 * Holds the byte buffer that one asynchronous pipe read fills.
 */
using System.IO.Pipes;

namespace Order
{
    class PipeState
    {
        public byte[] buffer = new byte[4096];
    }
}
