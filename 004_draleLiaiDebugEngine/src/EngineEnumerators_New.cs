/*
 * Implements the IEnumDebug*2 enumeration pattern once, in Enum<T, I>, and derives one thin class
 * per Visual Studio enumerator interface. Each enumerator keeps the array it was given and a
 * cursor. Next copies from the cursor, Skip advances it without copying, and Reset returns it to
 * zero; Next and Skip go through the shared Move routine, and Move and Reset both lock on the
 * instance. The derived classes provide the interface's Next signature, which takes celtFetched by
 * ref, and forward it to the base method, which takes it as out.
 */
using System;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace draleLia.iDebugEngine
{
    public class Enum<T, I> where I : class
    {
        private readonly T[] data;
        private uint position;

        public Enum(T[] data)
        {
            // The array is stored as given, so changes the caller makes to it later show up in the
            // enumeration.
            this.data = data;
            this.position = 0;
        }

        public int Clone(out I ppEnum)
        {
            // Cloning is not supported; callers get null and E_NOTIMPL.
            ppEnum = default(I);
            return VSConstants.E_NOTIMPL;
        }

        public int GetCount(out uint pcelt)
        {
            // Reports the total element count, not the number left after the cursor.
            pcelt = (uint)this.data.Length;
            return VSConstants.S_OK;
        }

        public int Next(uint celt, T[] rgelt, out uint celtFetched)
        {
            return Move(celt, rgelt, out celtFetched);
        }

        public int Reset()
        {
            lock (this)
            {
                this.position = 0;
                return VSConstants.S_OK;
            }
        }

        public int Skip(uint celt)
        {
            uint celtFetched;
            // A null rgelt makes Move advance the cursor without copying; skipping past the end
            // leaves the cursor at the end and returns S_FALSE.
            return Move(celt, null, out celtFetched);
        }

        /// <summary>
        /// Copies at most celt elements from the cursor and moves it forward. With 5 elements,
        /// position 3 and celt 4, 2 are fetched and position becomes 5; whenever fewer than celt
        /// are fetched, S_FALSE is returned.
        /// </summary>
        private int Move(uint celt, T[] rgelt, out uint celtFetched)
        {
            lock (this)
            {
                // position never exceeds data.Length, because each move adds at most the remaining
                // count, so this subtraction cannot wrap; rgelt must have room for at least
                // celtFetched elements.
                celtFetched = (uint)this.data.Length - this.position;
                if (celt < celtFetched) celtFetched = celt;
                if (rgelt != null)
                    for (int i = 0; i < celtFetched; i++)
                        rgelt[i] = this.data[this.position + i];
                this.position += celtFetched;
                // A request for zero elements returns S_OK with nothing fetched.
                return celtFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
            }
        }
    }

    public class EnumDebugFrameInfo : Enum<FRAMEINFO, IEnumDebugFrameInfo2>, IEnumDebugFrameInfo2
    {
        /// <summary>
        /// FRAMEINFO is a struct, so Next hands out copies of the stored frames.
        /// </summary>
        public EnumDebugFrameInfo(FRAMEINFO[] data)
            : base(data)
        { }

        public int Next(uint celt, FRAMEINFO[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugThreads : Enum<IDebugThread2, IEnumDebugThreads2>, IEnumDebugThreads2
    {
        /// <summary>
        /// Array covariance lets an EngineThread[] be stored as IDebugThread2[]; the other
        /// reference-type enumerators rely on the same rule.
        /// </summary>
        public EnumDebugThreads(EngineThread[] data)
            : base(data)
        { }

        public int Next(uint celt, IDebugThread2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugBoundBreakpoint : Enum<IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
    {
        public EnumDebugBoundBreakpoint(BoundBreakpoint[] data)
            : base(data)
        { }

        public int Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugErrorBreakpoint : Enum<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
    {
        public EnumDebugErrorBreakpoint(ErrorBreakpoint[] data)
            : base(data)
        { }

        public int Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugCodeContext : Enum<IDebugCodeContext2, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
    {
        public EnumDebugCodeContext(CodeContext[] data)
            : base(data)
        { }

        public int Next(uint celt, IDebugCodeContext2[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

    public class EnumDebugPropertyInfo : Enum<DEBUG_PROPERTY_INFO, IEnumDebugPropertyInfo2>, IEnumDebugPropertyInfo2
    {
        public EnumDebugPropertyInfo(DEBUG_PROPERTY_INFO[] data)
            : base(data)
        { }

        public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, ref uint celtFetched)
        {
            return base.Next(celt, rgelt, out celtFetched);
        }
    }

}
