/*
 * A generic cursor over a fixed array that provides the Next, Skip, Reset, GetCount and Clone
 * members of the debugger enumerator interfaces. Next and Skip both go through Move, and every
 * cursor change locks on the instance. Each subclass fixes the element type and interface, and
 * adapts the interface's ref celtFetched parameter to the base's out parameter. Clone is not
 * implemented.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class Enum<T, I> where I : class
    {
        private readonly T[] data;
        /// <summary>
        /// Index of the next item to return. Move keeps it between 0 and data.Length.
        /// </summary>
        private UInt32 position;

        public Enum(T[] data)
        {
            this.data = data;
            this.position = 0;
        }

        public int Clone(out I ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Reports the total length, not the number of items left after the cursor.
        /// </summary>
        public int GetCount(out UInt32 pcelt)
        {
            pcelt = (UInt32)data.Length;
            return VSConstants.S_OK;
        }

        public int Next(UInt32 celt, T[] rgelt, out UInt32 celtFetched)
        {
            return Move(celt, rgelt, out celtFetched);
        }

        public int Reset()
        {
            lock (this)
            {
                position = 0;
                return VSConstants.S_OK;
            }
        }

        public int Skip(UInt32 celt)
        {
            UInt32 celtFetched;
            // Skip advances the cursor without copying anything. For example, skipping 10 from
            // position 3 of 5 moves to 5 and returns S_FALSE.
            return Move(celt, null, out celtFetched);
        }

        /// <summary>
        /// Copies min(celt, remaining) items and advances the cursor by that many. For example,
        /// with Length 5, position 3 and celt 4, two items are fetched and position becomes 5. The
        /// result is S_FALSE when fewer than celt items were returned.
        /// </summary>
        private int Move(UInt32 celt, T[] rgelt, out UInt32 celtFetched)
        {
            lock (this)
            {
                UInt32 i;
                // Because position never exceeds Length, this subtraction cannot underflow.
                celtFetched = (UInt32)data.Length - position;

                if (celt < celtFetched)
                {
                    celtFetched = celt;
                }
                if (rgelt != null)
                {
                    // rgelt must hold at least celtFetched elements.
                    for (i = 0; i < celtFetched; ++i)
                    {
                        rgelt[i] = data[position + i];
                    }
                }
                position += celtFetched;

                return (celtFetched == celt) ? VSConstants.S_OK : VSConstants.S_FALSE;
            }

        }
    }

    public class EnumDebugFrameInfo : Enum<FRAMEINFO, IEnumDebugFrameInfo2>, IEnumDebugFrameInfo2
    {
        public EnumDebugFrameInfo(FRAMEINFO[] data)
            : base(data)
        {
        }

        public int Next(uint celt, FRAMEINFO[] rgelt, ref uint celtFetched)
        {
            // Any value passed in through ref is ignored and overwritten by the base's out
            // parameter.
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugThreads : Enum<IDebugThread2, IEnumDebugThreads2>, IEnumDebugThreads2
    {
        /// <summary>
        /// Array covariance lets an EngineThread[] serve as the IDebugThread2[] store.
        /// </summary>
        public EnumDebugThreads(EngineThread[] data)
            : base(data)
        {
        }

        public int Next(uint celt, IDebugThread2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugBoundBreakpoint : Enum<IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
    {
        public EnumDebugBoundBreakpoint(BoundBreakpoint[] data)
            : base(data)
        {
        }

        public int Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugErrorBreakpoint : Enum<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
    {
        public EnumDebugErrorBreakpoint(ErrorBreakpoint[] data)
            : base(data)
        {
        }

        public int Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugCodeContext : Enum<IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
    {
        public EnumDebugCodeContext(CodeContext[] data)
            : base(data)
        {
        }

        public int Next(uint celt, IDebugCodeContext2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugPropertyInfo : Enum<DEBUG_PROPERTY_INFO, IEnumDebugPropertyInfo2>, IEnumDebugPropertyInfo2
    {
        public EnumDebugPropertyInfo(DEBUG_PROPERTY_INFO[] data)
            : base(data)
        {
        }

        public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }
}
