/*
 * Holds what enrolment, verification and identification share: device startup and shutdown per
 * instance, the detection settings, the template buffer and callback wiring around each operation,
 * and the dispatch of device progress to public events. An operation calls SetCommonParameters,
 * runs the device call, then calls EndOperation, which frees the callback handle and buffer and
 * copies out the template. During the call the device reports through CallBack. CallBack turns
 * frames into grayscale bitmaps and signals into OnPutOn, OnTakeOff or OnFakeSource, and its
 * return value tells the device to continue or cancel. Settings can change only while the state is
 * ready_to_process.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zensavio.SDKHelper
{
    public abstract unsafe class ZensavioSdkBase : IDisposable
    {

        #region Events

        private event OnPutOnHandler m_OnPutOn;
        public event OnPutOnHandler OnPutOn
        {
            // Synchronized locks on the instance, so adding, removing and raising never overlap. A
            // handler runs while the lock is held, so one that blocks holds up subscription from
            // other threads until it returns.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnPutOn += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnPutOn -= value;
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void raise_OnPutOn(MFTR_PROGRESS Progress)
        {
            if (m_OnPutOn != null)
            {
                m_OnPutOn(Progress);
            }
        }

        private event OnTakeOffHandler m_OnTakeOff;
        public event OnTakeOffHandler OnTakeOff
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnTakeOff += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnTakeOff -= value;
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void raise_OnTakeOff(MFTR_PROGRESS Progress)
        {
            if (m_OnTakeOff != null)
            {
                m_OnTakeOff(Progress);
            }
        }

        private event UpdateScreenImageHandler m_UpdateScreenImage;
        public event UpdateScreenImageHandler UpdateScreenImage
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_UpdateScreenImage += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_UpdateScreenImage -= value;
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void raise_UpdateScreenImage(Bitmap Bitmap)
        {
            if (m_UpdateScreenImage != null)
            {
                m_UpdateScreenImage(Bitmap);
            }
        }

        private event OnFakeSourceHandler m_OnFakeSource;
        public event OnFakeSourceHandler OnFakeSource
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_OnFakeSource += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_OnFakeSource -= value;
            }
        }
        /// <summary>
        /// The handler answers true to go on with the fake source and false to cancel the
        /// operation. With no handler the operation is cancelled.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected bool raise_OnFakeSource(MFTR_PROGRESS Progress)
        {
            if (m_OnFakeSource != null)
            {
                return m_OnFakeSource(Progress);
            }
            return false;
        }
        #endregion Events

        #region Fields

        // The device's state mask bits, signals, replies and parameter, as ftrAPI.dll defines them.
        private const uint StateFrameProvided = 1;
        private const uint StateSignalProvided = 2;
        private const uint SignalPutOn = 1;
        private const uint SignalTakeOff = 2;
        private const uint SignalFakeSource = 3;
        private const uint ReplyContinue = 1;
        private const uint ReplyCancel = 2;
        private const uint ParamMaxTemplateSize = 1;

        // The device keeps this pointer for the whole process, so the delegate behind it must stay
        // alive as long.
        private static MyCallBackProc m_CallBackProc = Module.MyCallBack;

        protected bool m_bDispose;
        /// <summary>
        /// Gates settings and operations. The setters here accept changes only in ready_to_process,
        /// and the derived operations move the state through ready_to_continue and
        /// continue_in_progress.
        /// </summary>
        protected EnrollmentState m_State;
        protected Thread m_WorkedThread;
        /// <summary>
        /// Size of every template buffer and identification slot, read from the device once at
        /// construction.
        /// </summary>
        protected int m_MaxTemplateSize;
        private int m_FARN;
        private VersionCompatible m_VersionCompatible;

        #endregion Fields

        protected ZensavioSdkBase()
        {
            // Each successful FTRInitialize is paired with one FTRTerminate, either in Dispose or
            // just below when reading the size fails.
            int nResult = Module.FTRInitialize();
            if (nResult != 0)
                throw new ZensavioException(nResult);

            void* pValue;
            nResult = Module.FTRGetParam(ParamMaxTemplateSize, &pValue);
            if (nResult != 0)
            {
                Module.FTRTerminate();
                throw new ZensavioException(nResult);
            }
            // The parameter comes back in the pointer slot itself, not behind it, so the pointer
            // value is cast to the size.
            m_MaxTemplateSize = (int)pValue;

            m_FARN = (int)FarnValues.farn_normal;
            // Set explicitly: the enum has no level at zero.
            m_VersionCompatible = VersionCompatible.ftr_version_current;
        }

        public virtual void Dispose()
        {
            if (!m_bDispose)
            {
                m_bDispose = true;
                Module.FTRTerminate();
            }
        }

        #region Methods

        protected void CheckDispose()
        {
            if (m_bDispose)
                throw new ObjectDisposedException(GetType().Name);
        }

        /// <summary>
        /// Fills the settings of a scanning operation, with a template buffer from Module.@new.
        /// The handle returned must be handed to EndOperation when the operation ends.
        /// </summary>
        internal GCHandle SetCommonParameters(ref CommonParameters Common)
        {
            // Each operation gets its own handle to a delegate bound to this instance. Its address
            // travels as Context, and EndOperation frees it, so the context is valid only until
            // the operation ends.
            GCHandle Handle = GCHandle.Alloc(new MyCallBackHandler(CallBack));
            Common.CallBack = Marshal.GetFunctionPointerForDelegate(m_CallBackProc);
            Common.Context = GCHandle.ToIntPtr(Handle);
            Common.FARN = m_FARN;
            Common.Version = (int)m_VersionCompatible;
            // The buffer always has the full maximum size, and the device is given that size as
            // TemplateSize.
            Common.pTemplate = (byte*)Module.@new((uint)m_MaxTemplateSize);
            Common.TemplateSize = m_MaxTemplateSize;
            return Handle;
        }

        /// <summary>
        /// Frees what SetCommonParameters took and gives the operation's template, or null when
        /// the device failed.
        /// </summary>
        internal byte[] EndOperation(GCHandle Handle, ref CommonParameters Common, int nResult)
        {
            Handle.Free();
            // The template is copied out before the buffer is deleted, using TemplateSize as the
            // device call left it. On failure nothing is read and null is returned.
            byte[] Template = (nResult == 0) ? new ReadOnlySpan<byte>(Common.pTemplate, Common.TemplateSize).ToArray() : null;
            Module.delete(Common.pTemplate);
            return Template;
        }

        private uint CallBack(MFTR_PROGRESS Progress, uint StateMask, uint Signal, uint BitmapWidth, uint BitmapHeight, IntPtr pBitmap)
        {
            if ((StateMask & StateFrameProvided) != 0 && pBitmap != IntPtr.Zero)
            {
                Bitmap Image = new Bitmap((int)BitmapWidth, (int)BitmapHeight, PixelFormat.Format8bppIndexed);
                // Palette returns a copy, so the gray ramp, with entry i set to (i, i, i), only
                // takes effect when assigned back. A pixel byte of 68 then reads back as R = 68.
                ColorPalette Palette = Image.Palette;
                for (int i = 0; i < 256; i++)
                    Palette.Entries[i] = Color.FromArgb(i, i, i);
                Image.Palette = Palette;

                BitmapData Data = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                // Rows are copied one by one because Stride is padded to a multiple of four. For
                // width 30, source row y starts at 30 * y and destination row y at 32 * y, and
                // only 30 bytes are copied.
                for (int y = 0; y < Image.Height; y++)
                    Buffer.MemoryCopy((byte*)pBitmap + y * BitmapWidth, (byte*)Data.Scan0 + y * Data.Stride, Data.Stride, BitmapWidth);
                Image.UnlockBits(Data);

                // A new Bitmap is made for each frame and handed to the handlers; nothing here
                // disposes it.
                raise_UpdateScreenImage(Image);
            }

            if ((StateMask & StateSignalProvided) != 0)
            {
                // Only a fake source can cancel: with no handler, or with a handler answering
                // false, the device gets ReplyCancel. Every other signal, including unknown ones,
                // continues.
                if (Signal == SignalPutOn)
                    raise_OnPutOn(Progress);
                else if (Signal == SignalTakeOff)
                    raise_OnTakeOff(Progress);
                else if (Signal == SignalFakeSource && !raise_OnFakeSource(Progress))
                    return ReplyCancel;
            }
            return ReplyContinue;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Reads farn_custom while FARN holds a value off the presets; it cannot be set to it.
        /// </summary>
        public FarnValues FARNLevel
        {
            get
            {
                CheckDispose();

                // Values below farn_low or above farn_max read as farn_custom, as the tests show
                // for a FARN of 40.
                if (m_FARN < (int)FarnValues.farn_low || m_FARN > (int)FarnValues.farn_max)
                    return FarnValues.farn_custom;

                return (FarnValues)m_FARN;
            }

            set
            {
                CheckDispose();

                // Rejected while an operation runs, so settings stay fixed while it is in
                // progress.
                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();
                if (value == FarnValues.farn_custom)
                    throw new System.ArgumentException();

                m_FARN = (int)value;
            }
        }


        public int FARN
        {
            get
            {
                CheckDispose();

                return m_FARN;
            }

            set
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                // Unlike FARNLevel, there is no range check here. A value such as -1 is stored and
                // is only refused by the device when an operation uses it.
                m_FARN = value;
            }
        }


        public VersionCompatible VersionCompatible
        {
            get
            {
                CheckDispose();

                return m_VersionCompatible;
            }

            set
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                m_VersionCompatible = value;
            }
        }

        #endregion Properties
    }
}
