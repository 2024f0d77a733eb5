/*
 * Identifies a finger in two stages. GetBaseTemplateThreadStartProc scans the finger into
 * m_BaseTemplate and, only on success, moves the state to ready_to_continue. Identification then
 * compares that base template with a caller's records. The state is the gate between the two
 * stages: only a successful scan opens Identification, and Identification puts the state back to
 * ready_to_continue, so the same base template can be matched against several record sets.
 */
using System;
using System.Runtime.InteropServices;

namespace Zensavio.SDKHelper
{
    public unsafe partial class ZensavioIdentification
    {
        #region Methods

        private void GetBaseTemplateThreadStartProc()
        {
            GetBaseTemplateParameters Params = new GetBaseTemplateParameters();
            GCHandle Handle = SetCommonParameters(ref Params.Common);

            int nResult = Module.GetBaseTemplateProcess(&Params);

            m_BaseTemplate = EndOperation(Handle, ref Params.Common, nResult);
            m_State = (nResult == 0) ? EnrollmentState.ready_to_continue : EnrollmentState.ready_to_process;
            raise_OnGetBaseTemplateComplete(nResult == 0, nResult);
        }

        /// <summary>
        /// Gives the index of the first record whose template matches the base template, or -1.
        /// </summary>
        public int Identification(FtrIdentifyRecord[] Records)
        {
            CheckDispose();

            if (m_State != EnrollmentState.ready_to_continue)
                throw new System.InvalidOperationException();

            m_State = EnrollmentState.continue_in_progress;
            int nIndex = -1;
            int nResult;
            FTR_IDENTIFY_ARRAY Array = new FTR_IDENTIFY_ARRAY();
            try
            {
                fixed (byte* pBaseTemplate = m_BaseTemplate)
                {
                    IdentifyParameters Params = new IdentifyParameters();
                    Params.pTemplate = pBaseTemplate;
                    Params.TemplateSize = m_BaseTemplate.Length;
                    Params.FARN = FARN;
                    nResult = Module.SetParameters4IdentifyProcess(&Params);
                }

                if (nResult == 0)
                {
                    Array.TotalNumber = Records.Length;
                    Array.TemplateSize = m_MaxTemplateSize;
                    // Records sit in fixed slots of m_MaxTemplateSize bytes. With 3 records and a
                    // size of 1000, the buffer is 3000 bytes and record 2 starts at byte 2000. A
                    // template longer than a slot makes CopyTo throw.
                    Array.pTemplates = (byte*)Module.@new((uint)(Records.Length * m_MaxTemplateSize));
                    for (int i = 0; i < Records.Length; i++)
                        Records[i].Template.CopyTo(new Span<byte>(Array.pTemplates + i * m_MaxTemplateSize, m_MaxTemplateSize));

                    nResult = Module.IdentifyProcess(&Array, &nIndex);
                }
            }
            finally
            {
                Module.delete(Array.pTemplates);
                // Restored even when the device or CopyTo fails, so the base template stays
                // usable.
                m_State = EnrollmentState.ready_to_continue;
            }

            if (nResult != 0)
                throw new ZensavioException(nResult);

            return nIndex;
        }

        #endregion Methods
    }
}
