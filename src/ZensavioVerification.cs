/*
 * Verifies a scanned finger against one stored template. The constructor keeps a private copy of
 * the template, and each run loads it into the common buffer, then records the match flag and FAR
 * value before raising completion.
 */
using System;
using System.Runtime.InteropServices;

namespace Zensavio.SDKHelper
{
    public unsafe partial class ZensavioVerification
    {
        public ZensavioVerification(byte[] Template)
        {
            m_Template = (byte[])Template.Clone();
        }

        #region Methods

        private void VerificationThreadStartProc()
        {
            VerificationParameters Params = new VerificationParameters();
            GCHandle Handle = SetCommonParameters(ref Params.Common);
            m_Template.CopyTo(new Span<byte>(Params.Common.pTemplate, m_MaxTemplateSize));
            // TemplateSize is lowered to the stored length. A template longer than
            // m_MaxTemplateSize makes CopyTo throw.
            Params.Common.TemplateSize = m_Template.Length;

            int nResult = Module.VerificationProcess(&Params);

            EndOperation(Handle, ref Params.Common, nResult);
            m_bResult = Params.bResult != 0;
            m_FARNValue = Params.FARNValue;
            m_State = EnrollmentState.ready_to_process;
            raise_OnVerificationComplete(nResult == 0, nResult, m_bResult);
        }

        #endregion Methods
    }
}
