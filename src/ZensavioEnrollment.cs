/*
 * Runs one enrolment through the base class's setup and teardown. It stores the template and
 * quality before raising completion, so a handler can read them and start another operation.
 */
using System.Runtime.InteropServices;

namespace Zensavio.SDKHelper
{
    public unsafe partial class ZensavioEnrollment
    {
        public ZensavioEnrollment()
        {
            m_MaxModels = DefaultModelsValue;
        }

        #region Methods

        private void EnrollmentThreadStartProc()
        {
            EnrollmentParameters Params = new EnrollmentParameters();
            GCHandle Handle = SetCommonParameters(ref Params.Common);
            Params.MaxModels = m_MaxModels;
            Params.MIOTControlOff = m_bMIOTControlOff ? 1 : 0;

            int nResult = Module.EnrollmentProcess(&Params);

            m_Template = EndOperation(Handle, ref Params.Common, nResult);
            m_Quality = Params.Quality;
            // The state is reset even on failure, so settings and a new enrolment are allowed
            // again.
            m_State = EnrollmentState.ready_to_process;
            raise_OnEnrollmentComplete(nResult == 0, nResult);
        }

        #endregion Methods
    }
}
