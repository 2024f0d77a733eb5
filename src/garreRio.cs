/*
 * Wraps the native ftrAPI.dll library. Its exports are declared as Cdecl P/Invoke methods that
 * take pointers to blittable parameter structs. A static trampoline, MyCallBack, turns each native
 * progress call into a call on a managed delegate held through a GCHandle. Three partial wrapper
 * classes each start one native operation (enrollment, base template or verification) on a
 * background thread. The shared EnrollmentState field m_State decides when a run may start and
 * when its results may be read, and CheckDispose guards every public member.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Every import uses Cdecl and SetLastError, so after a failing call the native error code can be
/// read with Marshal.GetLastWin32Error.
/// </summary>
unsafe class Module
{
    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int FTRInitialize();

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static void FTRTerminate();

    /// <summary>
    /// The library writes a pointer into *pValue, so the caller passes the address of its own void*
    /// variable.
    /// </summary>
    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int FTRGetParam(uint param, void** pValue);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static void delete(void* p);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int EnrollmentProcess(EnrollmentParameters* Params);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int IdentifyProcess(FTR_IDENTIFY_ARRAY* pFtrIdentifyRecordArray, int* nValue);

    /// <summary>
    /// The @ prefix is needed because new is a C# keyword; the entry point looked up is still named
    /// new.
    /// </summary>
    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static void* @new(uint len);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int SetParameters4IdentifyProcess(IdentifyParameters* Params);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int GetBaseTemplateProcess(GetBaseTemplateParameters* Params);

    [DllImport("ftrAPI.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public extern static int VerificationProcess(VerificationParameters* Params);

    /// <summary>
    /// Native code calls this with Context set to a GCHandle for a delegate shaped like
    /// MyCallBackHandler. pResponse must point to at least four uints. The delegate's return value
    /// is written back into the first of them.
    /// </summary>
    public static void MyCallBack(void* Context, uint StateMask, uint* pResponse, uint Signal, FTR_BITMAP* pBitmap)
    {
        uint Height = 0;
        uint Width = 0;
        void* Data = null;

        // With no bitmap, width and height stay 0 and the handler gets IntPtr.Zero.
        if (pBitmap != null)
        {

            Height = pBitmap->Height;
            Width = pBitmap->Width;
            Data = pBitmap->pData;
        }
        
        // Context must be a still-allocated GCHandle converted to a pointer. Freeing the handle
        // before native callbacks stop makes this cast invalid.
        GCHandle handle = (GCHandle)new IntPtr(Context);

        Zensavio.SDKHelper.MFTR_PROGRESS Progress;
        // The slots map in order. For example, a block {24, 3, 0, 5} gives dwSize 24, dwCount 3,
        // bIsRepeated 0 and dwTotal 5.
        Progress.dwSize = *pResponse;
        Progress.bIsRepeated = (int)*(pResponse + 2);
        Progress.dwCount = *(pResponse + 1);
        Progress.dwTotal = *(pResponse + 3);

        // The array order must match the parameter order of MyCallBackHandler, because
        // Method.Invoke binds the arguments by position.
        object[] Params = new object[6] {Progress, StateMask, Signal, Width, Height, new IntPtr(Data) };
        // The handler is called through reflection. Unboxing its result to uint throws
        // InvalidCastException unless it returns a boxed uint.
        Delegate Callback  = (Delegate)handle.Target;
        *pResponse = (uint)Callback.Method.Invoke(Callback.Target, Params);
    }
}

/// <summary>
/// Mirrors MyCallBack's signature with Cdecl, so that method can be handed to native code as a
/// function pointer. The delegate instance must stay referenced while native code may still call
/// it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
unsafe delegate void MyCallBackProc(void* Context, uint StateMask, uint* pResponse, uint Signal, FTR_BITMAP* pBitmap);

unsafe struct FTR_BITMAP
{
    public uint Width;
    public uint Height;
    public void* pData;
}

/// <summary>
/// The settings of every scanning operation. pTemplate is the operation's template: the one that
/// it makes, or the one that it checks.
/// </summary>
unsafe struct CommonParameters
{
    /// <summary>
    /// CallBack is the native-callable function pointer. Context comes back unchanged as
    /// MyCallBack's first argument.
    /// </summary>
    public IntPtr CallBack;
    public IntPtr Context;
    public int FARN;
    public int Version;
    public byte* pTemplate;
    /// <summary>
    /// TemplateSize is the byte length of the buffer at pTemplate.
    /// </summary>
    public int TemplateSize;
}

/// <summary>
/// Common comes first, so the native side sees the shared settings at the start of every
/// operation's struct. MIOTControlOff is an int because bool is not blittable.
/// </summary>
struct EnrollmentParameters
{
    public CommonParameters Common;
    public int MaxModels;
    public int MIOTControlOff;
    public uint Quality;
}

struct VerificationParameters
{
    public CommonParameters Common;
    /// <summary>
    /// bResult is an int for the same blittability reason; the wrapper stores it in a managed bool.
    /// </summary>
    public int bResult;
    public int FARNValue;
}

struct GetBaseTemplateParameters
{
    public CommonParameters Common;
}

/// <summary>
/// Unlike the other parameter structs, this one has no CommonParameters, so it carries no callback
/// or context.
/// </summary>
unsafe struct IdentifyParameters
{
    public byte* pTemplate;
    public int TemplateSize;
    public int FARN;
}

/// <summary>
/// The records' templates lie one after another, TemplateSize bytes each.
/// </summary>
unsafe struct FTR_IDENTIFY_ARRAY
{
    /// <summary>
    /// The buffer at pTemplates holds TotalNumber * TemplateSize bytes. For example, 3 records of
    /// 640 bytes take 1920 bytes.
    /// </summary>
    public int TotalNumber;
    public int TemplateSize;
    public byte* pTemplates;
}

namespace Zensavio.SDKHelper
{
    /// <summary>
    /// Carries a native status code in ErrorCode. The one-argument constructor leaves the base
    /// exception's default message.
    /// </summary>
    public class ZensavioException : System.Exception
    {

        private int m_ErrorCode;

        public ZensavioException(int nErrorCode, string message)
            : base(message)
        {
            m_ErrorCode = nErrorCode;
        }

        public ZensavioException(int nErrorCode)
        {
            m_ErrorCode = nErrorCode;
        }

        public int ErrorCode
        {
            get
            {
                return m_ErrorCode;
            }
        }

    }

    /// <summary>
    /// Levels 0 through 5 are ordered. farn_custom is 0xFF (255), outside that range.
    /// </summary>
    public enum FarnValues
    {
        farn_custom = 0xFF,
        farn_max = 5,
        farn_high = 4,
        farn_above_normal = 3,
        farn_normal = 2,
        farn_below_normal = 1,
        farn_low = 0
    }

    /// <summary>
    /// One state machine shared by all three wrappers. Starters require an idle state and set
    /// process_in_progress. Result getters check for ready_to_process, except BaseTemplate, which
    /// needs ready_to_continue.
    /// </summary>
    public enum EnrollmentState
    {
        ready_to_process = 0,
        process_in_progress = 1,
        ready_to_continue = 2,
        continue_in_progress = 3,
    };

    /// <summary>
    /// This is the signature MyCallBack invokes. Its uint return value becomes the answer written
    /// back to the native response block.
    /// </summary>
    internal delegate uint MyCallBackHandler(
        MFTR_PROGRESS Progress,
        uint StateMask,
        uint Signal,
        uint BitmapWidth,
        uint BitmapHeight,
        IntPtr pBitmap);

    public delegate void OnEnrollmentCompleteHandler(bool bSuccess, int nResult);
    public delegate bool OnFakeSourceHandler(MFTR_PROGRESS Progress);
    public delegate void OnPutOnHandler(MFTR_PROGRESS Progress);
    public delegate void OnGetBaseTemplateCompleteHandler(bool bSuccess, int nResult);

    public struct FtrIdentifyRecord
    {
        public byte[] KeyValue;
        public byte[] Template;
    }

    /// <summary>
    /// The field order matches the order in which MyCallBack reads the four native slots.
    /// </summary>
    public struct MFTR_PROGRESS
    {
        public uint dwSize;
        public uint dwCount;
        public int bIsRepeated;
        public uint dwTotal;
    }

    public partial class ZensavioEnrollment : ZensavioSdkBase
    {

        #region Events

        //Event to notify client
        private event OnEnrollmentCompleteHandler m_OnEnrollmentComplete;
        /// <summary>
        /// Synchronized accessors lock on the instance. Adding, removing and raising are therefore
        /// serialized, and subscribers run while that lock is held.
        /// </summary>
        public event OnEnrollmentCompleteHandler OnEnrollmentComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                m_OnEnrollmentComplete += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                m_OnEnrollmentComplete -= value;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void raise_OnEnrollmentComplete(bool bSuccess, int nResult)
        {
            // The null check skips raising when nobody has subscribed.
            if (m_OnEnrollmentComplete != null)
            {
                m_OnEnrollmentComplete(bSuccess, nResult);
            }
        }
        #endregion Events

        #region Fields

        /// <summary>
        /// These static limits and default apply to every instance. The MaxModels property itself
        /// is read-only here.
        /// </summary>
        protected static int MinModelsValue = 1;
        protected static int MaxModelsValue = 10;
        protected static int DefaultModelsValue = 5;

        private bool m_bMIOTControlOff;
        private byte[] m_Template;
        private uint m_Quality;
        private int m_MaxModels;

        #endregion Fields

        /// <summary>
        /// m_bDispose makes a second Dispose a no-op. The template is dropped before the base class
        /// releases its own state.
        /// </summary>
        public override void Dispose()
        {
            if (!m_bDispose)
            {
                m_Template = null;

                base.Dispose();
            }
        }

        #region Methods

        /// <summary>
        /// Throws InvalidOperationException unless idle. The state is set before the thread starts,
        /// so a second call made meanwhile is refused. IsBackground keeps the worker from holding
        /// the process open at exit.
        /// </summary>
        public void Enrollment()
        {
            CheckDispose();

            if (m_State != EnrollmentState.ready_to_process)
                throw new System.InvalidOperationException();

            m_State = EnrollmentState.process_in_progress;
            m_WorkedThread = new Thread(new ThreadStart(EnrollmentThreadStartProc));
            m_WorkedThread.IsBackground = true;
            m_WorkedThread.Start();
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The setter is refused once a run has started, so the value a run reads cannot change
        /// under it.
        /// </summary>
        public bool MIOTControlOff
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckDispose();

                return m_bMIOTControlOff;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                m_bMIOTControlOff = value;
            }
        }


        public int MaxModels
        {
            get
            {
                CheckDispose();

                return m_MaxModels;
            }
        }


        /// <summary>
        /// A copy is returned, so callers cannot change the stored template. The getter returns
        /// null when no template exists and throws in any state other than ready_to_process.
        /// </summary>
        public byte[] Template
        {
            get
            {
                CheckDispose();
                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                if (m_Template == null)
                    return null;

                return (byte[])m_Template.Clone();
            }
        }


        /// <summary>
        /// Like Template, readable only while idle.
        /// </summary>
        public uint Quality
        {
            get
            {
                CheckDispose();
                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                return m_Quality;
            }
        }


        #endregion Properties
    }

    public partial class ZensavioIdentification : ZensavioSdkBase
    {

        #region Events

        //Event to notify client
        private event OnGetBaseTemplateCompleteHandler m_OnGetBaseTemplateComplete;
        public event OnGetBaseTemplateCompleteHandler OnGetBaseTemplateComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                m_OnGetBaseTemplateComplete += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                m_OnGetBaseTemplateComplete -= value;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void raise_OnGetBaseTemplateComplete(bool bSuccess, int nResult)
        {
            if (m_OnGetBaseTemplateComplete != null)
            {
                m_OnGetBaseTemplateComplete(bSuccess, nResult);
            }
        }
        #endregion Events

        #region Fields

        /// <summary>
        /// The result of the last base-template run, handed out only as a copy.
        /// </summary>
        private byte[] m_BaseTemplate;

        #endregion Fields

        public override void Dispose()
        {
            if (!m_bDispose)
            {
                m_BaseTemplate = null;

                base.Dispose();
            }
        }

        #region Methods

        /// <summary>
        /// Accepts ready_to_continue as well as ready_to_process, so a new base-template run may
        /// follow an earlier result.
        /// </summary>
        public void GetBaseTemplate()
        {
            CheckDispose();

            if ((m_State != EnrollmentState.ready_to_process) && (m_State != EnrollmentState.ready_to_continue))
                throw new System.InvalidOperationException();

            // As in Enrollment, the busy state is set before the thread starts.
            m_State = EnrollmentState.process_in_progress;
            m_WorkedThread = new Thread(new ThreadStart(GetBaseTemplateThreadStartProc));
            m_WorkedThread.IsBackground = true;
            m_WorkedThread.Start();
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Unlike the other result getters, this one throws in ready_to_process and needs
        /// ready_to_continue.
        /// </summary>
        public byte[] BaseTemplate
        {
            get
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_continue)
                    throw new System.InvalidOperationException();

                if (m_BaseTemplate == null)
                    return null;

                return (byte[])m_BaseTemplate.Clone();
            }
        }

        #endregion Properties
    }

    public partial class ZensavioVerification : ZensavioSdkBase
    {
        #region Events

        //Event to notify client
        private event OnVerificationCompleteHandler m_OnVerificationComplete;
        public event OnVerificationCompleteHandler OnVerificationComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                m_OnVerificationComplete += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                m_OnVerificationComplete -= value;
            }
        }
        /// <summary>
        /// Passes three values: whether the operation succeeded, its status code, and the match
        /// outcome.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void raise_OnVerificationComplete(bool bSuccess, int nResult, bool bVerificationSuccess)
        {
            if (m_OnVerificationComplete != null)
            {
                m_OnVerificationComplete(bSuccess, nResult, bVerificationSuccess);
            }
        }
        #endregion Events

        #region Fields

        private byte[] m_Template;
        private bool m_bResult;
        private int m_FARNValue;

        #endregion Fields

        /// <summary>
        /// The same guarded Dispose pattern as the other wrappers: drop the template, then dispose
        /// the base.
        /// </summary>
        public override void Dispose()
        {
            if (!m_bDispose)
            {
                m_Template = null;

                base.Dispose();
            }
        }

        #region Methods

        /// <summary>
        /// Same start protocol as Enrollment: only from ready_to_process, busy state set first,
        /// background worker thread.
        /// </summary>
        public void Verification()
        {
            CheckDispose();

            if (m_State != EnrollmentState.ready_to_process)
                throw new System.InvalidOperationException();

            m_State = EnrollmentState.process_in_progress;
            m_WorkedThread = new Thread(new ThreadStart(VerificationThreadStartProc));
            m_WorkedThread.IsBackground = true;
            m_WorkedThread.Start();
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The match outcome, readable only in ready_to_process.
        /// </summary>
        public bool Result
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                return m_bResult;
            }
        }


        /// <summary>
        /// Like Result, refused in any state other than ready_to_process.
        /// </summary>
        public int FARNValue
        {
            get
            {
                CheckDispose();

                if (m_State != EnrollmentState.ready_to_process)
                    throw new System.InvalidOperationException();

                return m_FARNValue;
            }
        }

        #endregion Properties
    }
}
